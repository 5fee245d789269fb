/*
 * Binds the mod's two settings in the General section of the BepInEx config file and works out
 * from the chosen mode which confirmation buttons are in use. Every member reads the entries
 * through Value on each call, so a changed setting takes effect at the next check.
 */
using System;
using BepInEx.Configuration;

namespace ExtractionButtonMod.Configuration
{
    public enum ConfirmationButtonMode
    {
        ExtractionPointButton,
        ShopPedestalButton,
        Both
    }

    public sealed class ModConfig
    {
        /// <summary>
        /// Throws on null because both entries are bound here, and every other member depends on
        /// them.
        /// </summary>
        public ModConfig(ConfigFile config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            Enabled = config.Bind(
                "General",
                "Enabled",
                true,
                "Activa o desactiva el mod. Cuando está activo, las extracciones no se envían automáticamente al alcanzar la cuota, sino hasta presionar el botón de confirmación.");

            ButtonMode = config.Bind(
                "General",
                "ButtonMode",
                ConfirmationButtonMode.Both,
                "Elige qué botón físico usar para confirmar la extracción en niveles normales:\n- Both: Habilita tanto el pedestal de la tienda (shopStation) como el botón de la máquina (Recomendado).\n- ShopPedestalButton: Conserva el pedestal con botón de la tienda (shopStation) al lado del punto de extracción.\n- ExtractionPointButton: Usa únicamente el botón propio de la máquina de extracción.");
        }

        public ConfigEntry<bool> Enabled { get; }

        public ConfigEntry<ConfirmationButtonMode> ButtonMode { get; }

        /// <summary>
        /// Both counts for either button, so in Both mode this and UsesShopPedestalButton are true
        /// at the same time.
        /// </summary>
        public bool UsesExtractionPointButton => ButtonMode.Value == ConfirmationButtonMode.ExtractionPointButton || ButtonMode.Value == ConfirmationButtonMode.Both;

        public bool UsesShopPedestalButton => ButtonMode.Value == ConfirmationButtonMode.ShopPedestalButton || ButtonMode.Value == ConfirmationButtonMode.Both;
    }
}
