// Stand-in for Jotunn's ButtonConfig: a named input button bound to a key.
using UnityEngine;
namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        public string Name { get; set; }
        public KeyCode Key { get; set; }
        public bool ActiveInCustomGUI { get; set; }
    }
}
