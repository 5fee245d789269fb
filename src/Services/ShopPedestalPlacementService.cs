/*
 * Moves the shop pedestal station of an extraction point to a spot that is clear of level
 * geometry. For each point, a PlacementContext records the station's original local pose, the
 * button's offset inside the station and the point's own colliders. These are held in a
 * ConditionalWeakTable keyed by the point. Each pass builds six candidate poses in the point's
 * local frame and scores them with physics queries. The station is then moved to the lowest score,
 * and the search stops early on a near-zero score. Passes are triggered at setup, once after level
 * generation and once on activation.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace ExtractionButtonMod.Services;

public sealed class ShopPedestalPlacementService
{
    /// <summary>
    /// Heights above the station base along the point's up axis. The capsule core spans 0.54 to
    /// 1.3, and with the 0.24 radius its caps reach from 0.30 to 1.54.
    /// </summary>
    private const float CapsuleBottomHeightOffset = 0.54f;
    private const float CapsuleTopHeightOffset = 1.3f;
    private const float OverlapRadius = 0.24f;
    /// <summary>
    /// Wider radius for the light clearance penalty; any collider inside OverlapRadius also falls
    /// inside this one.
    /// </summary>
    private const float ClearanceCheckRadius = 0.40f;
    /// <summary>
    /// A collider whose top is no higher than the station base + 0.25 counts as floor. The same
    /// value also pushes the line-of-sight origin past the front edge.
    /// </summary>
    private const float FloorIgnoreHeightThreshold = 0.25f;

    private readonly ManualLogSource _logger;
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<ExtractionPoint, PlacementContext> _contexts = new();
    /// <summary>
    /// Shared result buffer for every non-alloc query: at most 32 hits are counted per query, and
    /// each query overwrites the previous results, so hits are read before the next call.
    /// </summary>
    private readonly Collider[] _overlapBuffer = new Collider[32];

    public ShopPedestalPlacementService(ManualLogSource logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Setup pass; it counts as the post-generation pass only if level generation has already
    /// finished.
    /// </summary>
    public void InitializePlacement(ExtractionPoint instance)
    {
        if (instance == null || instance.shopStation == null)
        {
            return;
        }

        PlacementContext context = GetOrCreateContext(instance);
        EvaluateAndApplyBestPlacement(instance, context, isPostLevelGenPass: SemiFunc.LevelGenDone());
    }

    /// <summary>
    /// Runs one pass the first time level generation is seen as done. The flag set in the
    /// evaluation then makes later calls return at once.
    /// </summary>
    public void EnsurePlacementResolved(ExtractionPoint instance)
    {
        if (instance == null || instance.shopStation == null)
        {
            return;
        }

        PlacementContext context = GetOrCreateContext(instance);
        if (context.ResolvedAfterLevelGen)
        {
            return;
        }

        if (!SemiFunc.LevelGenDone())
        {
            return;
        }

        EvaluateAndApplyBestPlacement(instance, context, isPostLevelGenPass: true);
    }

    public void RefreshPlacementOnActivation(ExtractionPoint instance)
    {
        if (instance == null || instance.shopStation == null)
        {
            return;
        }

        PlacementContext context = GetOrCreateContext(instance);
        // At most one activation pass per point.
        if (context.ResolvedOnActivation)
        {
            return;
        }

        context.ResolvedOnActivation = true;
        EvaluateAndApplyBestPlacement(instance, context, isPostLevelGenPass: true);
    }

    /// <summary>
    /// The context is captured on the first request from the station's pose at that moment. Later
    /// calls reuse that stored original even after the station has been moved, so candidates are
    /// always built from the first pose.
    /// </summary>
    private PlacementContext GetOrCreateContext(ExtractionPoint instance)
    {
        if (_contexts.TryGetValue(instance, out PlacementContext existing))
        {
            return existing;
        }

        Transform root = instance.transform;
        Transform station = instance.shopStation;
        Vector3 originalPointLocalPosition = root.InverseTransformPoint(station.position);
        Quaternion originalPointLocalRotation = Quaternion.Inverse(root.rotation) * station.rotation;
        // Without a shop button, the button is assumed to sit 1 unit above the station origin.
        Vector3 buttonOffsetInStation = instance.shopButton != null
            ? station.InverseTransformPoint(instance.shopButton.position)
            : new Vector3(0f, 1.0f, 0f);

        HashSet<Collider> ignoredSelfColliders = CollectSelfColliders(instance);
        PlacementContext created = new PlacementContext(
            originalPointLocalPosition,
            originalPointLocalRotation,
            buttonOffsetInStation,
            ignoredSelfColliders);
        _contexts.Add(instance, created);
        return created;
    }

    private void EvaluateAndApplyBestPlacement(ExtractionPoint instance, PlacementContext context, bool isPostLevelGenPass)
    {
        if (instance.shopStation == null)
        {
            return;
        }

        if (isPostLevelGenPass)
        {
            context.ResolvedAfterLevelGen = true;
        }

        Physics.SyncTransforms();

        // Penalties are always finite, so the first candidate always sets bestIndex. The strict <
        // then keeps the earlier candidate on ties, favouring the original pose.
        CandidateSpot[] candidates = BuildCandidates(instance, context);
        int bestIndex = 0;
        float bestPenalty = float.MaxValue;

        for (int i = 0; i < candidates.Length; i++)
        {
            float penalty = EvaluateCandidatePenalty(instance, context, candidates[i]);
            if (penalty < bestPenalty)
            {
                bestPenalty = penalty;
                bestIndex = i;
            }

            // A score of 0.001 or less is treated as unobstructed, and later candidates are not
            // scored.
            if (penalty <= 0.001f)
            {
                break;
            }
        }

        CandidateSpot selected = candidates[bestIndex];
        ApplyCandidate(instance, selected);

        // Logged only when a spot other than the original wins on a post-generation pass.
        if (bestIndex > 0 && isPostLevelGenPass)
        {
            _logger.LogInfo($"Pedestal de confirmación reposicionado en '{instance.name}' -> [{selected.Label}] " +
                            $"(penalización: {bestPenalty:F1}) para evitar superposición con objetos del nivel.");
        }
    }

    /// <summary>
    /// Candidates in order: the original pose, its mirror across local x, then front-corner and
    /// exterior-front spots on each side. Example: orig (1.6, 0, -2) with no ramp gives sign x 1,
    /// distX 1.6, front sign -1 and edge z -2.55. The corner x is clamp(1.376, 1.05, 1.48) = 1.376
    /// at z -2.9. The exterior x is clamp(1.152, 0.90, 1.25) = 1.152 at z -3.27.
    /// </summary>
    private static CandidateSpot[] BuildCandidates(ExtractionPoint instance, PlacementContext context)
    {
        Vector3 orig = context.OriginalPointLocalPosition;
        Quaternion origRot = context.OriginalPointLocalRotation;

        // A station within 0.05 of the centre line is placed on the positive side, and distX of at
        // least 1.25 keeps the corners away from the centre.
        float originalSignX = Mathf.Abs(orig.x) >= 0.05f ? Mathf.Sign(orig.x) : 1f;
        float distX = Mathf.Max(Mathf.Abs(orig.x), 1.25f);
        float frontSignZ = DetermineFrontDirectionSign(instance, orig);
        float frontEdgeZ = DetermineFrontEdgeZ(instance, orig, frontSignZ);

        Quaternion mirroredRot = MirrorRotationAcrossX(origRot);

        // Diagonal front corners of the truck platform
        float frontCornerX = originalSignX * Mathf.Clamp(distX * 0.86f, 1.05f, 1.48f);
        float frontCornerZ = frontEdgeZ + (frontSignZ * 0.35f);

        // Exterior-front candidates (just past the ramp/ring footprint, still inside the truck footprint)
        float frontCornerExteriorX = originalSignX * Mathf.Clamp(distX * 0.72f, 0.90f, 1.25f);
        float frontCornerExteriorZ = frontEdgeZ + (frontSignZ * 0.72f);

        // Oriented diagonally towards the center of the truck
        Quaternion cornerRot = origRot * Quaternion.Euler(0f, -originalSignX * frontSignZ * 25f, 0f);
        Quaternion cornerRotMirrored = mirroredRot * Quaternion.Euler(0f, originalSignX * frontSignZ * 25f, 0f);

        return new[]
        {
            new CandidateSpot("Lado original", orig, origRot),
            new CandidateSpot("Lado opuesto", new Vector3(-orig.x, orig.y, orig.z), mirroredRot),
            new CandidateSpot("Esquina frontal (lado original)", new Vector3(frontCornerX, orig.y, frontCornerZ), cornerRot),
            new CandidateSpot("Esquina frontal (lado opuesto)", new Vector3(-frontCornerX, orig.y, frontCornerZ), cornerRotMirrored),
            new CandidateSpot("Frente de esquina exterior (lado original)", new Vector3(frontCornerExteriorX, orig.y, frontCornerExteriorZ), cornerRot),
            new CandidateSpot("Frente de esquina exterior (lado opuesto)", new Vector3(-frontCornerExteriorX, orig.y, frontCornerExteriorZ), cornerRotMirrored)
        };
    }

    /// <summary>
    /// Sums weighted hits: 100 per collider in the inner capsule, 120 per collider around the
    /// button, 250 per line-of-sight hit and 15 per collider in the wider capsule. A collider in
    /// the inner capsule is also in the wider one, so a single blocking wall scores at least 115.
    /// </summary>
    private float EvaluateCandidatePenalty(ExtractionPoint instance, PlacementContext context, CandidateSpot candidate)
    {
        Transform root = instance.transform;
        Vector3 stationWorldPos = root.TransformPoint(candidate.PointLocalPosition);
        Quaternion stationWorldRot = root.rotation * candidate.PointLocalRotation;

        Vector3 up = root.up;
        Vector3 capsuleBottom = stationWorldPos + (up * CapsuleBottomHeightOffset);
        Vector3 capsuleTop = stationWorldPos + (up * CapsuleTopHeightOffset);
        // The button offset is rotated with the candidate, so a mirrored or turned station carries
        // its button along.
        Vector3 buttonWorldPos = stationWorldPos + (stationWorldRot * context.ButtonOffsetInStation);
        float floorIgnoreMaxY = stationWorldPos.y + FloorIgnoreHeightThreshold;

        float penalty = 0f;

        // 1. Physical collider overlap check (Capsule - large base)
        int overlapCount = Physics.OverlapCapsuleNonAlloc(
            capsuleBottom,
            capsuleTop,
            OverlapRadius,
            _overlapBuffer,
            Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);

        for (int i = 0; i < overlapCount; i++)
        {
            if (IsRelevantObstruction(_overlapBuffer[i], context.IgnoredSelfColliders, capsuleBottom, floorIgnoreMaxY))
            {
                penalty += 100f;
            }
        }

        // 2. Button physical collider overlap (Sphere - small button size)
        const float buttonOverlapRadius = 0.228f;
        int buttonOverlapCount = Physics.OverlapSphereNonAlloc(
            buttonWorldPos,
            buttonOverlapRadius,
            _overlapBuffer,
            Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);

        for (int i = 0; i < buttonOverlapCount; i++)
        {
            if (IsRelevantObstruction(_overlapBuffer[i], context.IgnoredSelfColliders, buttonWorldPos, floorIgnoreMaxY))
            {
                penalty += 120f;
            }
        }

        // 3. Line of sight obstruction check (raycasts from center of truck to button)
        // Check height is fixed at ~0.9m above the original pedestal base
        float frontSignZ = DetermineFrontDirectionSign(instance, context.OriginalPointLocalPosition);
        float frontEdgeZ = DetermineFrontEdgeZ(instance, context.OriginalPointLocalPosition, frontSignZ);
        // The ray starts on the centre line, 0.9 above the original base, and 0.25 past the front
        // edge toward the front. For an edge of -2.55 that is z -2.80.
        Vector3 centerPointLocal = new Vector3(0f, context.OriginalPointLocalPosition.y + 0.9f, frontEdgeZ + (frontSignZ * FloorIgnoreHeightThreshold));
        Vector3 centerPointWorld = root.TransformPoint(centerPointLocal);
        
        Vector3 rayDirection = buttonWorldPos - centerPointWorld;
        float rayDistance = rayDirection.magnitude;

        // A button closer than 0.15 to the ray origin gets no line-of-sight penalty.
        if (rayDistance > 0.15f)
        {
            Vector3 rayDirNormalized = rayDirection / rayDistance;
            // Every hit along the segment adds its own 250, so two pieces of clutter between the
            // origin and the button cost 500.
            RaycastHit[] hits = Physics.RaycastAll(centerPointWorld, rayDirNormalized, rayDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);

            for (int i = 0; i < hits.Length; i++)
            {
                if (IsRelevantObstruction(hits[i].collider, context.IgnoredSelfColliders, buttonWorldPos, floorIgnoreMaxY))
                {
                    penalty += 250f;
                }
            }
        }

        // 4. Small penalty for objects near the pedestal in general (clearance check)
        int clearanceCount = Physics.OverlapCapsuleNonAlloc(
            capsuleBottom,
            capsuleTop,
            ClearanceCheckRadius,
            _overlapBuffer,
            Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);

        for (int i = 0; i < clearanceCount; i++)
        {
            if (IsRelevantObstruction(_overlapBuffer[i], context.IgnoredSelfColliders, capsuleBottom, floorIgnoreMaxY))
            {
                penalty += 15f;
            }
        }

        return penalty;
    }

    /// <summary>
    /// A collider is not an obstruction if it is null, disabled, a trigger, one of the point's own
    /// colliders, part of a player, or entirely at floor height.
    /// </summary>
    private static bool IsRelevantObstruction(
        Collider collider,
        HashSet<Collider> ignoredSelfColliders,
        Vector3 samplePoint,
        float floorMaxY)
    {
        if (collider == null || !collider.enabled || collider.isTrigger)
        {
            return false;
        }

        if (ignoredSelfColliders.Contains(collider))
        {
            return false;
        }

        // Ignore player avatars near the pedestal
        if (collider.GetComponentInParent<PlayerAvatar>() != null || collider.GetComponentInParent<PlayerController>() != null)
        {
            return false;
        }

        Bounds bounds = collider.bounds;
        // Example: station base y 0 gives floorMaxY 0.25, so a mat whose top is at 0.2 is skipped
        // here.
        if (bounds.max.y <= floorMaxY)
        {
            return false;
        }

        // If the collider supports ClosestPoint (box, capsule, sphere) and its surface at this point is inside the floor zone,
        // and it's a flat collider (height < 0.35m), it's just part of the truck floor.
        if (SupportsClosestPoint(collider))
        {
            Vector3 closestPoint = collider.ClosestPoint(samplePoint);
            if (closestPoint.y <= floorMaxY && bounds.size.y < 0.35f)
            {
                return false;
            }
        }

        return true;
    }

    private static bool SupportsClosestPoint(Collider collider)
    {
        // Non-convex mesh colliders are left out, so they skip the flat-floor test and count
        // whenever they rise above floor height.
        return collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider || (collider is MeshCollider mc && mc.convex);
    }

    private static void ApplyCandidate(ExtractionPoint instance, CandidateSpot candidate)
    {
        if (instance.shopStation == null)
        {
            return;
        }

        Transform root = instance.transform;
        Transform station = instance.shopStation;
        // The candidate's local pose is turned into world space through the point's current
        // transform.
        station.position = root.TransformPoint(candidate.PointLocalPosition);
        station.rotation = root.rotation * candidate.PointLocalRotation;
    }

    /// <summary>
    /// The front is the side of local z where the ramp lies. It falls back to the original
    /// station's z side, then to +z, and offsets within 0.05 of zero count as undecided.
    /// </summary>
    private static float DetermineFrontDirectionSign(ExtractionPoint instance, Vector3 originalStationLocalPos)
    {
        if (instance.ramp != null)
        {
            Vector3 rampLocal = instance.transform.InverseTransformPoint(instance.ramp.position);
            if (Mathf.Abs(rampLocal.z) > 0.05f)
            {
                return Mathf.Sign(rampLocal.z);
            }
        }

        if (Mathf.Abs(originalStationLocalPos.z) > 0.05f)
        {
            return Mathf.Sign(originalStationLocalPos.z);
        }

        return 1f;
    }

    /// <summary>
    /// The edge is 0.55 beyond the station's |z|, or the ramp's |z| if that is further out, signed
    /// toward the front. For example, station z 2 and ramp z 3 give max(2.55, 3) = 3.
    /// </summary>
    private static float DetermineFrontEdgeZ(ExtractionPoint instance, Vector3 originalStationLocalPos, float frontSignZ)
    {
        float edgeZ = Mathf.Abs(originalStationLocalPos.z) + 0.55f;
        if (instance.ramp != null)
        {
            Vector3 rampLocal = instance.transform.InverseTransformPoint(instance.ramp.position);
            edgeZ = Mathf.Max(edgeZ, Mathf.Abs(rampLocal.z));
        }

        return frontSignZ * edgeZ;
    }

    /// <summary>
    /// Reflects the forward and up axes across the local yz plane and builds the rotation whose
    /// forward and up match them. If the mirrored forward is near zero, the input is returned
    /// unchanged.
    /// </summary>
    private static Quaternion MirrorRotationAcrossX(Quaternion localRotation)
    {
        Vector3 fwd = localRotation * Vector3.forward;
        Vector3 up = localRotation * Vector3.up;

        Vector3 mirroredFwd = new Vector3(-fwd.x, fwd.y, fwd.z);
        Vector3 mirroredUp = new Vector3(-up.x, up.y, up.z);

        if (mirroredFwd.sqrMagnitude < 0.001f)
        {
            return localRotation;
        }

        return Quaternion.LookRotation(mirroredFwd.normalized, mirroredUp.normalized);
    }

    private static HashSet<Collider> CollectSelfColliders(ExtractionPoint instance)
    {
        HashSet<Collider> collection = new HashSet<Collider>();
        // Inactive children are included, so parts of the point that are switched off during setup
        // are still ignored later.
        Collider[] colliders = instance.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i] != null)
            {
                collection.Add(colliders[i]);
            }
        }

        return collection;
    }

    /// <summary>
    /// Per-point data whose pose, offset and collider set are fixed at creation. The two flags
    /// record which one-time passes have already run.
    /// </summary>
    private sealed class PlacementContext
    {
        public PlacementContext(
            Vector3 originalPointLocalPosition,
            Quaternion originalPointLocalRotation,
            Vector3 buttonOffsetInStation,
            HashSet<Collider> ignoredSelfColliders)
        {
            OriginalPointLocalPosition = originalPointLocalPosition;
            OriginalPointLocalRotation = originalPointLocalRotation;
            ButtonOffsetInStation = buttonOffsetInStation;
            IgnoredSelfColliders = ignoredSelfColliders;
        }

        public Vector3 OriginalPointLocalPosition { get; }
        public Quaternion OriginalPointLocalRotation { get; }
        public Vector3 ButtonOffsetInStation { get; }
        public HashSet<Collider> IgnoredSelfColliders { get; }

        public bool ResolvedAfterLevelGen { get; set; }
        public bool ResolvedOnActivation { get; set; }
    }

    private readonly struct CandidateSpot
    {
        public CandidateSpot(string label, Vector3 pointLocalPosition, Quaternion pointLocalRotation)
        {
            Label = label;
            PointLocalPosition = pointLocalPosition;
            PointLocalRotation = pointLocalRotation;
        }

        public string Label { get; }
        public Vector3 PointLocalPosition { get; }
        public Quaternion PointLocalRotation { get; }
    }
}
