using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Interfaz;
using UnityEngine;

namespace PRIRONOR.Core;

/// <summary>
/// Pista discreta en la esquina: qué tecla abre el diario (y el grimorio si Magia
/// está). Config → Ayuda en pantalla (CoreConfig.AyudaTeclas).
/// </summary>
public class AyudaTeclas : MonoBehaviour
{
    private GUIStyle _estilo;
    private string _texto;
    private string _idioma;
    private KeyCode _diario;
    private KeyCode _grimorio;

    private void OnGUI()
    {
        // Only absolute Rects are used, so the layout pass is not needed.
        useGUILayout = false;
        if (Interfaz.Hud.Activo)
        {
            return; // con el HUD propio no se dibuja aquí
        }
        // Labels only need painting, so every event other than Repaint is skipped.
        if (Event.current.type != EventType.Repaint || !CoreConfig.AyudaTeclas.Value)
        {
            return;
        }
        Player p = Player.m_localPlayer;
        // The hint hides while the player is dead or missing, and while the HUD, inventory, menu,
        // map or console is hidden or open.
        if (p == null || p.IsDead() || Hud.instance == null || !Hud.instance.IsVisible()
            || Hud.IsUserHidden() || InventoryGui.IsVisible() || Menu.IsVisible()
            || Minimap.IsOpen() || Console.IsVisible())
        {
            return;
        }
        bool magia = Modulos.Instalado(Modulo.Magia);
        // El texto cambia cuando cambia el idioma o la tecla: se recalcula ahí, no cada frame
        if (_texto == null || _idioma != Tr.Current || _diario != MTKeys.Diario.Value || _grimorio != MTKeys.MenuHechizos.Value)
        {
            _idioma = Tr.Current;
            _diario = MTKeys.Diario.Value;
            _grimorio = MTKeys.MenuHechizos.Value;
            _texto = $"[{_diario}] {Tr.Get("core_hint_diario")}" + (magia ? $"    [{_grimorio}] {Tr.Get("core_hint_grimorio")}" : "");
        }
        if (_estilo == null)
        {
            _estilo = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.LowerRight,
                fontStyle = FontStyle.Bold,
            };
        }
        // Everything scales with MTGui.Scale. At scale 1 the box is 500x26, with 20 px of margin
        // on the right and 8 px at the bottom.
        float f = MTGui.Scale;
        _estilo.fontSize = Mathf.RoundToInt(15f * f);
        Rect r = new Rect(Screen.width - 520f * f, Screen.height - 34f * f, 500f * f, 26f * f);
        Color antes = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.75f);
        // A dark copy shifted one pixel gives the shadow. GUI.color is restored afterwards so
        // later GUI is not tinted.
        GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), _texto, _estilo);
        GUI.color = new Color(1f, 0.9f, 0.7f, 0.85f);
        GUI.Label(r, _texto, _estilo);
        GUI.color = antes;
    }
}
