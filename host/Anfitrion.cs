// The start of the stand-in game, as Valheim with BepInEx starts (Chainloader, prefabs, world, player, frames), and one input line at a time:
// a console line through Valheim's Terminal, or a player action starting with "/".
using System;
using System.Globalization;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

public static class Anfitrion
{
    /// <summary>Length of one frame: the host runs at 30 frames per second.</summary>
    public const float Fotograma = 1f / 30f;

    /// <summary>Frames run after each input line.</summary>
    public const int FotogramasPorLinea = 3;

    private static bool _arrancado;

    /// <summary>Starts the game once: plugins, vanilla prefabs, world, local player, and a few frames.</summary>
    public static void Arrancar()
    {
        if (_arrancado)
            return;
        _arrancado = true;

        // The game's console lives from the first scene on.
        new GameObject("Console").AddComponent<Console>();

        Chainloader.Iniciar(AppContext.BaseDirectory);

        // Where the game has its prefabs, ObjectDB and input, Jotunn adds what the mods registered and raises its events.
        ArranqueJuego.CargarPrefabs();
        InputManager.Instance.RegistrarEnZInput();
        SkillManager.Instance.RegistrarEnJugador();
        PrefabManager.Instance.AvisarPrefabsVanilla();
        ItemManager.Instance.RegistrarEnObjectDB();

        ArranqueJuego.CargarMundo();
        ZoneManager.Instance.AvisarLocalizacionesVanilla();

        ArranqueJuego.AparecerJugador();
        Fotogramas(10);
    }

    /// <summary>Runs one input line, then a few frames.</summary>
    public static void Ejecutar(string linea)
    {
        linea = (linea ?? "").Trim();
        if (linea.Length == 0)
            return;
        try
        {
            if (linea.StartsWith("/"))
            {
                if (Accion(linea))
                    return;
            }
            else
            {
                Console.instance.TryRunCommand(linea);
            }
        }
        catch (Exception e)
        {
            Escribir("Error: " + (e.InnerException ?? e));
        }
        Fotogramas(FotogramasPorLinea);
    }

    public static void Fotogramas(int n)
    {
        for (int i = 0; i < n; i++)
            Bucle.Fotograma(Fotograma);
    }

    // A player action. Returns true when the action already ran its own frames.
    private static bool Accion(string linea)
    {
        string[] partes = linea.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        string accion = partes[0].ToLowerInvariant();
        string resto = partes.Length > 1 ? partes[1].Trim() : "";
        KeyCode tecla;
        switch (accion)
        {
            case "/key":
                if (Tecla(resto, out tecla)) Teclado.Pulsar(tecla);
                return false;
            case "/hold":
                if (Tecla(resto, out tecla)) Teclado.Mantener(tecla);
                return false;
            case "/release":
                if (Tecla(resto, out tecla)) Teclado.Soltar(tecla);
                return false;
            case "/screen":
                foreach (string l in Pantalla.Lineas)
                    Escribir(l);
                return false;
            case "/click":
                Pantalla.Clic(resto);
                return false;
            case "/frames":
            {
                int n;
                if (!int.TryParse(resto, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 0)
                {
                    Escribir("Usage: /frames N");
                    return false;
                }
                Fotogramas(n);
                return true;
            }
            case "/wait":
            {
                float segundos;
                if (!float.TryParse(resto, NumberStyles.Float, CultureInfo.InvariantCulture, out segundos) || segundos < 0f)
                {
                    Escribir("Usage: /wait SECONDS");
                    return false;
                }
                Esperar(segundos);
                return true;
            }
            default:
                Escribir("Unknown action: " + partes[0]);
                return false;
        }
    }

    // Frames at 1/30 s until that much game time has passed (a paused game stops the wait).
    private static void Esperar(float segundos)
    {
        float fin = Time.time + segundos;
        int maximo = (int)Math.Ceiling(segundos / Fotograma) * 10 + 10;
        int n = 0;
        while (Time.time < fin - 0.0001f && n < maximo)
        {
            Bucle.Fotograma(Fotograma);
            n++;
        }
        if (Time.time < fin - 0.0001f)
            Escribir("Game time did not pass (paused?): waited " + n + " frames.");
    }

    private static bool Tecla(string nombre, out KeyCode tecla)
    {
        if (!string.IsNullOrEmpty(nombre) && !char.IsDigit(nombre[0]) && Enum.TryParse(nombre, true, out tecla))
            return true;
        tecla = KeyCode.None;
        Escribir("Unknown key: " + nombre);
        return false;
    }

    private static void Escribir(string texto)
    {
        System.Console.Out.WriteLine(texto);
    }
}
