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
            case "/spawn":
                return Aparecer(resto);
            case "/give":
                Dar(resto);
                return false;
            case "/equip":
                Equipar(resto);
                return false;
            case "/use":
                Usar(resto);
                return false;
            case "/interact":
                Interactuar();
                return false;
            case "/attack":
                return Atacar(resto);
            case "/hurt":
                Herir(resto);
                return false;
            case "/place":
                Colocar(resto);
                return false;
            case "/goto":
                return IrA(resto);
            case "/time":
                Hora(resto);
                return false;
            case "/craft":
                return Fabricar(resto);
            case "/setkey":
                if (resto.Length == 0) Escribir("Usage: /setkey KEY");
                else
                {
                    ZoneSystem.instance.SetGlobalKey(resto);
                    Escribir("World key set: " + resto);
                }
                return false;
            case "/mouse":
                Raton(resto);
                return false;
            case "/wheel":
                Rueda(resto);
                return false;
            case "/look":
                Mirar(resto);
                return false;
            case "/upgrade":
                return Mejorar(resto);
            default:
                Escribir("Unknown action: " + partes[0]);
                return false;
        }
    }

    // ---- The player's hands ----

    private const float DistanciaDelante = 3f;

    // A point on the ground that far in front of the player.
    private static Vector3 Delante(Player p, float distancia)
    {
        Vector3 frente = p.transform.forward;
        frente.y = 0f;
        if (frente.sqrMagnitude < 0.0001f) frente = Vector3.forward;
        Vector3 punto = p.transform.position + frente.normalized * distancia;
        punto.y = ZoneSystem.instance.GetGroundHeight(punto);
        return punto;
    }

    // /spawn PREFAB [distance]: the prefab from ZNetScene instantiated in front of the player, as the game's spawn command does.
    private static bool Aparecer(string resto)
    {
        string[] a = Argumentos(resto);
        float distancia = DistanciaDelante;
        if (a.Length == 0 || a.Length > 2 || (a.Length == 2 && !Numero(a[1], out distancia)))
        {
            Escribir("Usage: /spawn PREFAB [distance]");
            return false;
        }
        Player p = Jugador();
        if (p == null) return false;
        GameObject prefab = ZNetScene.instance.GetPrefab(a[0]);
        if (prefab == null)
        {
            Escribir("Unknown prefab: " + a[0]);
            return false;
        }
        Vector3 donde = Delante(p, distancia);
        UnityEngine.Object.Instantiate(prefab, donde, Quaternion.identity);
        Escribir("Spawned " + a[0] + " at " + Posicion(donde) + ".");
        return false;
    }

    // /give ITEM [n]: into the player's inventory.
    private static void Dar(string resto)
    {
        string[] a = Argumentos(resto);
        int n = 1;
        if (a.Length == 0 || a.Length > 2 || (a.Length == 2 && (!int.TryParse(a[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 1)))
        {
            Escribir("Usage: /give ITEM [n]");
            return;
        }
        Player p = Jugador();
        if (p == null) return;
        GameObject prefab = Objeto(a[0]);
        if (prefab == null) return;
        if (p.GetInventory().AddItem(prefab, n))
            Escribir("Gave " + n + " " + a[0] + ".");
        else
            Escribir("The inventory is full: " + a[0] + " not all given.");
    }

    // /equip ITEM: equipped from the inventory (given first when absent).
    private static void Equipar(string resto)
    {
        Player p = Jugador();
        if (p == null) return;
        if (resto.Length == 0)
        {
            Escribir("Usage: /equip ITEM");
            return;
        }
        ItemDrop.ItemData item = EnInventario(p, resto);
        if (item == null)
        {
            GameObject prefab = Objeto(resto);
            if (prefab == null) return;
            if (!p.GetInventory().AddItem(prefab, 1))
            {
                Escribir("The inventory is full: " + resto + " not given.");
                return;
            }
            item = EnInventario(p, resto);
        }
        if (p.EquipItem(item, true))
            Escribir("Equipped " + resto + ".");
        else
            Escribir("Could not equip " + resto + ".");
    }

    // /use ITEM: used as a hotbar key uses it: on what the player looks at if that takes it, else eaten, drunk, equipped or unequipped.
    private static void Usar(string resto)
    {
        Player p = Jugador();
        if (p == null) return;
        if (resto.Length == 0)
        {
            Escribir("Usage: /use ITEM");
            return;
        }
        ItemDrop.ItemData item = EnInventario(p, resto);
        if (item == null)
        {
            if (Objeto(resto) != null)
                Escribir(resto + " is not in the inventory.");
            return;
        }
        p.UseItem(p.GetInventory(), item, false);
        Escribir("Used " + resto + ".");
    }

    // /interact: with what the player looks at; Shift held (the game's AltPlace) makes it the alternative use.
    private static void Interactuar()
    {
        Player p = Jugador();
        if (p == null) return;
        GameObject go = p.GetHoverObject();
        if (go == null)
        {
            Escribir("Nothing to interact with within reach.");
            return;
        }
        bool alt = ZInput.GetButton("AltPlace");
        Escribir("Interacting with " + Utils.GetPrefabName(go) + (alt ? " (Shift)." : "."));
        p.Interact(go, false, alt);
    }

    // /attack [PIECE]: the player turns to the nearest creature, tree, log or rock (or PIECE, a building piece of that prefab) and swings the current weapon at it; frames run until the swing is over.
    private static bool Atacar(string pieza)
    {
        Player p = Jugador();
        if (p == null) return false;
        Character criatura = pieza.Length > 0 ? null : CriaturaCercana(p);
        MonoBehaviour recurso = RecursoCercano(p, pieza);
        if (recurso != null && criatura != null
            && Vector3.Distance(criatura.transform.position, p.transform.position) <= Vector3.Distance(recurso.transform.position, p.transform.position))
            recurso = null;
        Component objetivo = recurso != null ? recurso : criatura;
        if (objetivo == null)
        {
            Escribir(pieza.Length > 0 ? "No " + pieza + " to attack." : "No creature, tree or rock to attack.");
            return false;
        }
        // Turning the mouse towards it, then frames until the body faces it.
        Vector3 hacia = objetivo.transform.position - p.transform.position;
        hacia.y = 0f;
        Vector3 mira = p.GetLookDir();
        mira.y = 0f;
        if (hacia.sqrMagnitude > 0.0001f && mira.sqrMagnitude > 0.0001f)
            p.SetMouseLook(new Vector2(Vector3.SignedAngle(mira, hacia, Vector3.up), 0f));
        for (int i = 0; i < 60 && hacia.sqrMagnitude > 0.0001f; i++)
        {
            Vector3 frente = p.transform.forward;
            frente.y = 0f;
            if (Vector3.Angle(frente, hacia) < 2f) break;
            Bucle.Fotograma(Fotograma);
        }
        string nombre = Utils.GetPrefabName(objetivo.gameObject);
        bool esRecurso = recurso != null;
        float antes = esRecurso ? SaludRecurso(recurso) : criatura.GetHealth();
        if (!p.StartAttack(esRecurso ? null : criatura, false))
        {
            Escribir("The attack did not start (no weapon, no stamina, or busy).");
            return false;
        }
        for (int i = 0; i < 300 && p.InAttack(); i++)
            Bucle.Fotograma(Fotograma);
        Fotogramas(FotogramasPorLinea);
        if (objetivo == null || (!esRecurso && criatura.IsDead()))
            Escribir("Attacked " + nombre + (esRecurso ? ": it broke." : ": it died."));
        else
            Escribir("Attacked " + nombre + ": health " + antes.ToString("0.#", CultureInfo.InvariantCulture) + " -> "
                + (esRecurso ? SaludRecurso(recurso) : criatura.GetHealth()).ToString("0.#", CultureInfo.InvariantCulture) + ".");
        return true;
    }

    // The nearest tree, log or rock: what a swing chops or mines; or, given a piece's prefab, the nearest such piece.
    private static MonoBehaviour RecursoCercano(Player p, string pieza)
    {
        MonoBehaviour mejor = null;
        foreach (MonoBehaviour m in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            if ((pieza.Length > 0 ? m is WearNTear && Utils.GetPrefabName(m.gameObject) == pieza
                    : m is TreeBase || m is TreeLog || m is MineRock || m is MineRock5 || m is Destructible) && (mejor == null
                || Vector3.Distance(m.transform.position, p.transform.position) < Vector3.Distance(mejor.transform.position, p.transform.position)))
                mejor = m;
        return mejor;
    }

    // A tree's, log's or rock's health: what its ZDO keeps, full until the first hit; a piece's, its WearNTear's.
    private static float SaludRecurso(MonoBehaviour r)
    {
        if (r is WearNTear w) return w.GetHealth();
        float llena = r is TreeBase a ? a.m_health : r is TreeLog t ? t.m_health : r is MineRock m ? m.m_health : r is MineRock5 v ? v.m_health : ((Destructible)r).m_health;
        ZNetView nview = r.GetComponent<ZNetView>();
        return nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(ZDOVars.s_health, llena) : llena;
    }

    // /hurt N: the nearest creature hits the player for N.
    private static void Herir(string resto)
    {
        float danio;
        if (!Numero(resto, out danio) || danio < 0f)
        {
            Escribir("Usage: /hurt N");
            return;
        }
        Player p = Jugador();
        if (p == null) return;
        Character atacante = CriaturaCercana(p);
        if (atacante == null)
        {
            Escribir("No creature nearby to hit the player.");
            return;
        }
        Vector3 dir = p.transform.position - atacante.transform.position;
        dir.y = 0f;
        HitData hit = new HitData();
        hit.m_damage.m_damage = danio;
        hit.m_point = p.GetCenterPoint();
        hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        hit.m_hitType = HitData.HitType.EnemyHit;
        // A creature's weapon hit, as the game's Attack makes it: it can be blocked and dodged.
        hit.m_blockable = true;
        hit.m_dodgeable = true;
        hit.SetAttacker(atacante);
        float antes = p.GetHealth();
        p.Damage(hit);
        Escribir(Utils.GetPrefabName(atacante.gameObject) + " hit the player: health " + antes.ToString("0.#", CultureInfo.InvariantCulture) + " -> " + p.GetHealth().ToString("0.#", CultureInfo.InvariantCulture) + ".");
    }

    // /place PIECE: the piece placed in front of the player as the build hammer does.
    private static void Colocar(string resto)
    {
        Player p = Jugador();
        if (p == null) return;
        if (resto.Length == 0)
        {
            Escribir("Usage: /place PIECE");
            return;
        }
        GameObject prefab = ZNetScene.instance.GetPrefab(resto);
        Piece pieza = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (pieza == null)
        {
            Escribir("Unknown piece: " + resto);
            return;
        }
        // The piece's ghost stands where it would go for a frame; the hammer places it only where the ghost is valid.
        p.m_piezaElegida = pieza;
        Bucle.Fotograma(Fotograma);
        bool valido = p.PlacementGhostValid();
        Vector3 donde = p.GetPlacementGhost() != null ? p.GetPlacementGhost().transform.position : Delante(p, DistanciaDelante);
        p.m_piezaElegida = null;
        Bucle.Fotograma(Fotograma);
        if (!valido)
            Escribir("Cannot place " + resto + " here.");
        else if (p.PlacePiece(pieza, donde, Quaternion.identity, true))
            Escribir("Placed " + resto + " at " + Posicion(donde) + ".");
    }

    // /goto X Z: the player teleported there, on the ground.
    private static bool IrA(string resto)
    {
        string[] a = Argumentos(resto);
        float x = 0f, z = 0f;
        if (a.Length != 2 || !Numero(a[0], out x) || !Numero(a[1], out z))
        {
            Escribir("Usage: /goto X Z");
            return false;
        }
        Player p = Jugador();
        if (p == null) return false;
        Vector3 destino = new Vector3(x, 0f, z);
        destino.y = ZoneSystem.instance.GetGroundHeight(destino);
        // The game refuses a teleport right after another: frames until it takes it, then until it is over.
        int n = 0;
        while (!p.TeleportTo(destino, p.transform.rotation, false) && n++ < 300)
            Bucle.Fotograma(Fotograma);
        for (int i = 0; i < 600 && p.IsTeleporting(); i++)
            Bucle.Fotograma(Fotograma);
        Fotogramas(FotogramasPorLinea);
        Escribir("The player is at " + Posicion(p.transform.position) + ".");
        return true;
    }

    // /time F: the clock moves forward to that fraction of the day (0 midnight, 0.5 noon).
    private static void Hora(string resto)
    {
        float fraccion;
        if (!Numero(resto, out fraccion) || fraccion < 0f || fraccion > 1f)
        {
            Escribir("Usage: /time 0.0-1.0");
            return;
        }
        double dia = EnvMan.instance.m_dayLengthSec;
        double ahora = ZNet.instance.GetTimeSeconds();
        double objetivo = Math.Floor(ahora / dia) * dia + fraccion * dia;
        if (objetivo < ahora) objetivo += dia;
        ZNet.instance.SetNetTime(objetivo);
        Escribir("Time of day: " + EnvMan.instance.GetDayFraction().ToString("0.00", CultureInfo.InvariantCulture) + " (day " + EnvMan.instance.GetDay() + ").");
    }

    // /mouse X Y: the mouse to that point (Input.mousePosition: pixels from the bottom-left); /mouse TEXT: over the control showing TEXT.
    private static void Raton(string resto)
    {
        string[] a = Argumentos(resto);
        float x, y;
        if (a.Length == 2 && Numero(a[0], out x) && Numero(a[1], out y))
        {
            Pantalla.MoverRaton(new Vector2(x, Screen.height - y));
            Escribir("Mouse at (" + Input.mousePosition.x.ToString("0", CultureInfo.InvariantCulture) + ", " + Input.mousePosition.y.ToString("0", CultureInfo.InvariantCulture) + ").");
        }
        else if (resto.Length == 0)
            Escribir("Usage: /mouse X Y | /mouse TEXT");
        else if (!Pantalla.MoverRatonA(resto))
            Escribir("Nothing on screen shows: " + resto);
    }

    private static Player Jugador()
    {
        if (Player.m_localPlayer == null)
            Escribir("There is no local player.");
        return Player.m_localPlayer;
    }

    private static GameObject Objeto(string nombre)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(nombre);
        if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
        {
            Escribir("Unknown item: " + nombre);
            return null;
        }
        return prefab;
    }

    private static ItemDrop.ItemData EnInventario(Player p, string nombre)
    {
        foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            if ((item.m_dropPrefab != null && item.m_dropPrefab.name == nombre) || item.m_shared.m_name == nombre)
                return item;
        return null;
    }

    // The nearest living creature other than the player.
    private static Character CriaturaCercana(Player p)
    {
        Character mejor = null;
        float distancia = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == p || c.IsDead() || !c.isActiveAndEnabled || c is Player) continue;
            float d = Vector3.Distance(c.transform.position, p.transform.position);
            if (d < distancia)
            {
                distancia = d;
                mejor = c;
            }
        }
        return mejor;
    }

    private static string[] Argumentos(string resto) => resto.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

    private static bool Numero(string texto, out float valor) =>
        float.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out valor);

    private static string Posicion(Vector3 v) =>
        "(" + v.x.ToString("0.#", CultureInfo.InvariantCulture) + ", " + v.y.ToString("0.#", CultureInfo.InvariantCulture) + ", " + v.z.ToString("0.#", CultureInfo.InvariantCulture) + ")";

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

    // /craft ITEM: at the crafting window (Tab), the item's recipe picked and Craft pressed; frames run until the craft is over.
    private static bool Fabricar(string resto)
    {
        Player p = Jugador();
        if (p == null) return false;
        if (resto.Length == 0)
        {
            Escribir("Usage: /craft ITEM");
            return false;
        }
        Recipe receta = ObjectDB.instance.m_recipes.Find(r => r != null && r.m_item != null && r.m_item.gameObject.name == resto);
        if (receta == null)
        {
            Escribir("No recipe for " + resto + ".");
            return false;
        }
        string nombre = receta.m_item.m_itemData.m_shared.m_name;
        int antes = p.GetInventory().CountItems(nombre);
        InventoryGui gui = InventoryGui.instance;
        gui.Show();
        gui.SetRecipe(receta);
        gui.OnCraftPressed();
        Fotogramas((int)Math.Ceiling(gui.m_craftDuration / Fotograma) + 5);
        gui.Hide();
        Fotogramas(FotogramasPorLinea);
        int hechos = p.GetInventory().CountItems(nombre) - antes;
        Escribir(hechos > 0 ? "Crafted " + hechos + " " + resto + "." : "Nothing crafted: " + resto + ".");
        return true;
    }

    // /wheel N: the mouse wheel turns N notches next frame (positive: up, away from the player).
    private static void Rueda(string resto)
    {
        float muescas;
        if (!Numero(resto, out muescas) || muescas == 0f)
        {
            Escribir("Usage: /wheel N");
            return;
        }
        Teclado.Girar(muescas);
        Escribir("Mouse wheel: " + muescas.ToString("0.#", CultureInfo.InvariantCulture) + " notches.");
    }

    // /look PITCH: the mouse moves up or down until the player looks that many degrees below the horizon (negative: above).
    private static void Mirar(string resto)
    {
        float grados;
        if (!Numero(resto, out grados) || grados < -89f || grados > 89f)
        {
            Escribir("Usage: /look PITCH (-89 to 89 degrees below the horizon)");
            return;
        }
        Player p = Jugador();
        if (p == null) return;
        float ahora = -Mathf.Asin(Mathf.Clamp(p.GetLookDir().y, -1f, 1f)) * Mathf.Rad2Deg;
        p.SetMouseLook(new Vector2(0f, ahora - grados));
        Escribir("Looking " + grados.ToString("0.#", CultureInfo.InvariantCulture) + " degrees below the horizon.");
    }

    // /upgrade ITEM: at the crafting window's Upgrade tab, the item's recipe picked for the one the player has (below its top
    // quality) and Craft pressed; frames run until the craft is over.
    private static bool Mejorar(string resto)
    {
        Player p = Jugador();
        if (p == null) return false;
        if (resto.Length == 0)
        {
            Escribir("Usage: /upgrade ITEM");
            return false;
        }
        Recipe receta = ObjectDB.instance.m_recipes.Find(r => r != null && r.m_item != null && r.m_item.gameObject.name == resto);
        if (receta == null)
        {
            Escribir("No recipe for " + resto + ".");
            return false;
        }
        ItemDrop.ItemData item = p.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == resto
            && i.m_quality < i.m_shared.m_maxQuality);
        if (item == null)
        {
            Escribir("No " + resto + " to upgrade in the inventory.");
            return false;
        }
        int antes = item.m_quality;
        InventoryGui gui = InventoryGui.instance;
        gui.Show();
        gui.SetUpgradeRecipe(receta, item);
        gui.OnCraftPressed();
        Fotogramas((int)Math.Ceiling(gui.m_craftDuration / Fotograma) + 5);
        gui.Hide();
        Fotogramas(FotogramasPorLinea);
        Escribir(item.m_quality > antes ? "Upgraded " + resto + " to quality " + item.m_quality + "." : "Nothing upgraded: " + resto + ".");
        return true;
    }
}
