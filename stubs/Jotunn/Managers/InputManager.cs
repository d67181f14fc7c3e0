// Stand-in for Jotunn's InputManager: mod buttons (name → key) added to the game's ZInput once it exists.
using System.Collections.Generic;
using Jotunn.Configs;
namespace Jotunn.Managers
{
    public class InputManager
    {
        private static InputManager _instance;
        public static InputManager Instance => _instance ?? (_instance = new InputManager());

        private readonly Dictionary<string, ButtonConfig> _botones = new Dictionary<string, ButtonConfig>();

        public void AddButton(string modGuid, ButtonConfig buttonConfig)
        {
            if (buttonConfig == null || string.IsNullOrEmpty(buttonConfig.Name))
            {
                Logger.LogError("Failed to add button of " + modGuid + ": no name");
                return;
            }
            if (_botones.ContainsKey(buttonConfig.Name))
            {
                Logger.LogWarning("Button " + buttonConfig.Name + " already exists");
                return;
            }
            _botones.Add(buttonConfig.Name, buttonConfig);
            ZInput.instance?.AddButton(buttonConfig.Name, buttonConfig.Key);
        }

        /// <summary>Called by the host once the game's ZInput exists (ArranqueJuego.CargarPrefabs).</summary>
        public void RegistrarEnZInput()
        {
            if (ZInput.instance == null)
                return;
            foreach (ButtonConfig b in _botones.Values)
                ZInput.instance.AddButton(b.Name, b.Key);
        }
    }
}
