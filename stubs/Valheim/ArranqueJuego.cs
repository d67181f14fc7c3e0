// The game's start for the host (contract between helpers): what Valheim does from loading its assets to the
// local player standing in the world. Prefabs come from the embedded list prefabs_vanilla.txt.
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class ArranqueJuego
{
    private const string Recurso = "prefabs_vanilla.txt";

    // Parent of every prefab: inactive, so prefabs never wake (as Unity's assets).
    private static GameObject s_contenedor;

    private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();

    public static GameObject PrefabJugador { get; private set; }

    // The spawn point: the origin, on the flat ground.
    public static Vector3 PuntoAparicion => new Vector3(0f, WorldGenerator.AlturaSuelo, 0f);

    // --- 1. assets: ZNetScene and ObjectDB with the vanilla prefabs ---
    public static void CargarPrefabs()
    {
        Localization loc = Localization.instance;
        ZInput.Initialize();

        s_contenedor = new GameObject("_PrefabsVanilla");
        s_contenedor.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_contenedor);

        List<GameObject> items = new List<GameObject>();
        List<GameObject> conVista = new List<GameObject>();
        List<GameObject> sinVista = new List<GameObject>();
        List<GameObject> piezas = new List<GameObject>();
        List<KeyValuePair<GameObject, string>> tablas = new List<KeyValuePair<GameObject, string>>();

        List<Linea> lista = LeerLista();
        foreach (Linea l in lista)
        {
            GameObject go;
            switch (l.Tipo)
            {
                case "item":
                    go = CrearItem(l, loc);
                    items.Add(go);
                    conVista.Add(go);
                    break;
                case "piece":
                    go = CrearPieza(l);
                    piezas.Add(go);
                    conVista.Add(go);
                    break;
                case "creature":
                    go = CrearCriatura(l);
                    conVista.Add(go);
                    break;
                case "prop":
                    go = CrearProp(l);
                    conVista.Add(go);
                    break;
                case "effect":
                    go = CrearEfecto(l);
                    sinVista.Add(go);
                    break;
                case "piecetable":
                    go = NuevoPrefab(l.Nombre);
                    go.AddComponent<PieceTable>();
                    tablas.Add(new KeyValuePair<GameObject, string>(go, l.Valor("tool")));
                    sinVista.Add(go);
                    break;
                default:
                    continue;
            }
        }

        // Every listed piece is built with the tool of each piece table.
        foreach (KeyValuePair<GameObject, string> t in tablas)
        {
            PieceTable tabla = t.Key.GetComponent<PieceTable>();
            tabla.m_pieces.AddRange(piezas);
            GameObject herramienta = t.Value != null && s_prefabs.TryGetValue(t.Value, out GameObject h) ? h : null;
            ItemDrop drop = herramienta != null ? herramienta.GetComponent<ItemDrop>() : null;
            if (drop != null)
                drop.m_itemData.m_shared.m_buildPieces = tabla;
        }

        // Fireplaces burn the item named in the list.
        foreach (Linea l in lista)
        {
            string fuel = l.Valor("fuel");
            if (l.Tipo != "piece" || fuel == null || !s_prefabs.TryGetValue(fuel, out GameObject combustible))
                continue;
            Fireplace f = s_prefabs[l.Nombre].GetComponent<Fireplace>();
            if (f != null)
                f.m_fuelItem = combustible.GetComponent<ItemDrop>();
        }

        // An item's attack shoots the projectile prefab named in the list (ammo: what the bow lets go).
        foreach (Linea l in lista)
        {
            string proyectil = l.Valor("projectile");
            if (l.Tipo == "item" && proyectil != null && s_prefabs.TryGetValue(proyectil, out GameObject pp))
                s_prefabs[l.Nombre].GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = pp;
        }

        PrefabJugador = CrearJugador();
        conVista.Add(PrefabJugador);

        GameObject escena = new GameObject("_NetScene");
        escena.SetActive(false);
        ZNetScene zns = escena.AddComponent<ZNetScene>();
        zns.m_prefabs.AddRange(conVista);
        zns.m_nonNetViewPrefabs.AddRange(sinVista);
        escena.SetActive(true);

        GameObject db = new GameObject("_ObjectDB");
        db.SetActive(false);
        ObjectDB odb = db.AddComponent<ObjectDB>();
        odb.m_items.AddRange(items);
        db.SetActive(true);
    }

    // --- 2. the world: network (this machine is the server), zones, time, and the game's UI ---
    public static void CargarMundo()
    {
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        new WorldGenerator();
        main.AddComponent<ZoneSystem>();
        ColocarLugares();
        main.AddComponent<EnvMan>();

        GameObject juego = new GameObject("_Game");
        juego.SetActive(false);
        Game game = juego.AddComponent<Game>();
        game.m_playerPrefab = PrefabJugador;
        juego.SetActive(true);

        CrearSuelo();

        GameObject gui = new GameObject("_GUI");
        CrearHud(gui);
        Hijo(gui, "MessageHud").AddComponent<MessageHud>();
        Hijo(gui, "Chat").AddComponent<Chat>();
        // The large map is a canvas of its own, shown while the map is open.
        GameObject mapa = Hijo(gui, "Minimap");
        mapa.SetActive(false);
        Minimap mm = mapa.AddComponent<Minimap>();
        mm.m_largeRoot = Hijo(mapa, "large");
        mm.m_largeRoot.AddComponent<Canvas>();
        mm.m_pinRootLarge = Hijo(mm.m_largeRoot, "pins").transform;
        mapa.SetActive(true);
        // The hit numbers float in the world, on their own canvas.
        GameObject danio = Hijo(gui, "DamageText");
        danio.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        danio.AddComponent<DamageText>();
        // The names over creatures are drawn on their own canvas.
        GameObject enemigos = Hijo(gui, "EnemyHud");
        enemigos.AddComponent<Canvas>();
        enemigos.AddComponent<EnemyHud>();

        GameObject inv = Hijo(gui, "InventoryGui");
        inv.SetActive(false);
        InventoryGui ig = inv.AddComponent<InventoryGui>();
        ig.m_inventoryRoot = Hijo(inv, "root");
        inv.AddComponent<Canvas>();
        inv.SetActive(true);

        GameObject menu = Hijo(gui, "Menu");
        menu.SetActive(false);
        menu.AddComponent<Menu>().m_root = Hijo(menu, "root");
        menu.SetActive(true);

        GameObject tienda = Hijo(gui, "Store");
        tienda.SetActive(false);
        tienda.AddComponent<StoreGui>().m_rootPanel = Hijo(tienda, "root");
        tienda.AddComponent<Canvas>();
        tienda.SetActive(true);

        GameObject texto = Hijo(gui, "TextInput");
        texto.SetActive(false);
        texto.AddComponent<TextInput>().m_panel = Hijo(texto, "panel");
        texto.SetActive(true);

        GameObject camara = new GameObject("Main Camera");
        camara.tag = "MainCamera";
        camara.AddComponent<Camera>();
        camara.AddComponent<GameCamera>();
        camara.transform.position = PuntoAparicion + new Vector3(0f, 2f, -4f);
    }

    // --- 3. the local player, as Game.SpawnPlayer does ---
    public static Player AparecerJugador()
    {
        return Game.instance.SpawnPlayer(PuntoAparicion);
    }

    // ------------------------------------------------------------------
    private struct Linea
    {
        public string Tipo;
        public string Nombre;
        public Dictionary<string, string> Campos;

        public string Valor(string clave) => Campos.TryGetValue(clave, out string v) ? v : null;
    }

    private static List<Linea> LeerLista()
    {
        List<Linea> lista = new List<Linea>();
        using Stream s = typeof(ArranqueJuego).Assembly.GetManifestResourceStream(Recurso);
        if (s == null)
            throw new InvalidOperationException("Missing embedded resource " + Recurso);
        using StreamReader r = new StreamReader(s);
        string linea;
        while ((linea = r.ReadLine()) != null)
        {
            linea = linea.Trim();
            if (linea.Length == 0 || linea.StartsWith("#"))
                continue;
            string[] partes = linea.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length < 2)
                continue;
            Linea l = new Linea { Tipo = partes[0], Nombre = partes[1], Campos = new Dictionary<string, string>() };
            for (int i = 2; i < partes.Length; i++)
            {
                int igual = partes[i].IndexOf('=');
                if (igual > 0)
                    l.Campos[partes[i].Substring(0, igual)] = partes[i].Substring(igual + 1);
            }
            lista.Add(l);
        }
        return lista;
    }

    private static GameObject NuevoPrefab(string nombre)
    {
        GameObject go = new GameObject(nombre);
        go.transform.SetParent(s_contenedor.transform, false);
        s_prefabs[nombre] = go;
        return go;
    }

    private static GameObject Hijo(GameObject padre, string nombre)
    {
        GameObject go = new GameObject(nombre);
        go.transform.SetParent(padre.transform, false);
        return go;
    }

    private static int Capa(string nombre) => Mathf.Max(0, LayerMask.NameToLayer(nombre));

    private static T Enumerado<T>(string valor, T porDefecto) where T : struct
    {
        return valor != null && Enum.TryParse(valor, out T v) ? v : porDefecto;
    }

    private static void AnadirComponentes(GameObject go, string lista)
    {
        if (string.IsNullOrEmpty(lista))
            return;
        foreach (string nombre in lista.Split(','))
        {
            Type t = typeof(ArranqueJuego).Assembly.GetType(nombre);
            if (t == null || !typeof(Component).IsAssignableFrom(t))
                throw new InvalidOperationException("Unknown component " + nombre + " on " + go.name);
            go.AddComponent(t);
        }
    }

    private static GameObject CrearItem(Linea l, Localization loc)
    {
        GameObject go = NuevoPrefab(l.Nombre);
        go.layer = Capa("item");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        string palabra = "item_" + l.Nombre.ToLowerInvariant();
        ItemDrop.ItemData.SharedData sd = drop.m_itemData.m_shared;
        sd.m_name = "$" + palabra;
        sd.m_itemType = Enumerado(l.Valor("type"), ItemDrop.ItemData.ItemType.Material);
        sd.m_skillType = Enumerado(l.Valor("skill"), Skills.SkillType.None);
        sd.m_food = Numero(l.Valor("food"));
        sd.m_foodStamina = Numero(l.Valor("stamina"));
        sd.m_foodEitr = Numero(l.Valor("eitr"));
        sd.m_foodBurnTime = Numero(l.Valor("burn"));
        sd.m_foodRegen = Numero(l.Valor("regen"));
        sd.m_damages.m_slash = Numero(l.Valor("slash"));
        sd.m_damages.m_blunt = Numero(l.Valor("blunt"));
        sd.m_damages.m_pierce = Numero(l.Valor("pierce"));
        sd.m_damages.m_chop = Numero(l.Valor("chop"));
        sd.m_damages.m_pickaxe = Numero(l.Valor("pickaxe"));
        sd.m_damages.m_fire = Numero(l.Valor("fire"));
        sd.m_damages.m_frost = Numero(l.Valor("frost"));
        sd.m_damages.m_lightning = Numero(l.Valor("lightning"));
        sd.m_damages.m_poison = Numero(l.Valor("poison"));
        sd.m_damages.m_spirit = Numero(l.Valor("spirit"));
        sd.m_armor = Numero(l.Valor("armor"));
        if (l.Valor("stack") != null) sd.m_maxStackSize = (int)Numero(l.Valor("stack"));
        if (l.Valor("block") != null) sd.m_blockPower = Numero(l.Valor("block"));
        sd.m_toolTier = (int)Numero(l.Valor("tier"));
        // durability=<max>: the item wears (a weapon or tool by m_useDurabilityDrain each attack) and starts whole.
        if (l.Valor("durability") != null)
        {
            sd.m_useDurability = true;
            sd.m_maxDurability = drop.m_itemData.m_durability = Numero(l.Valor("durability"));
        }
        drop.m_itemData.m_dropPrefab = go;
        // attach=true: the held model, the child the game copies into the hand (blank: the art is absent).
        if (l.Valor("attach") == "true")
            Hijo(go, "attach");
        // model=true: that held model is drawn, a mesh with the item's material; both are absent art, so blank placeholders (one triangle,
        // a material of the game's lit shader with its maps unset).
        if (l.Valor("model") == "true")
        {
            Transform sujeto = go.transform.Find("attach") ?? Hijo(go, "attach").transform;
            GameObject modelo = Hijo(sujeto.gameObject, "model");
            Mesh malla = new Mesh { name = l.Nombre };
            malla.vertices = new[] { Vector3.zero, new Vector3(0.1f, 0f, 0f), new Vector3(0f, 0.1f, 0f) };
            malla.triangles = new[] { 0, 1, 2 };
            malla.RecalculateBounds();
            modelo.AddComponent<MeshFilter>().sharedMesh = malla;
            Material material = new Material(Shader.Find("Standard")) { name = l.Nombre };
            material.SetColor("_Color", Color.white);
            material.SetTexture("_MainTex", null);
            material.SetTexture("_MetallicGlossMap", null);
            material.SetTexture("_BumpMap", null);
            modelo.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        // A mead's effect: a status effect of that name lasting ttl seconds, added to whoever drinks it.
        string efecto = l.Valor("consume");
        if (efecto != null)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = efecto;
            se.m_name = "$se_" + efecto.ToLowerInvariant();
            se.m_ttl = Numero(l.Valor("ttl"));
            // restore=<health|stamina|eitr>:<amount>, given back over the ttl.
            string[] devuelve = (l.Valor("restore") ?? "").Split(':');
            float cuanto = devuelve.Length == 2 ? Numero(devuelve[1]) : 0f;
            if (devuelve[0] == "health") se.m_healthOverTime = cuanto;
            else if (devuelve[0] == "stamina") se.m_staminaOverTime = cuanto;
            else if (devuelve[0] == "eitr") se.m_eitrOverTime = cuanto;
            sd.m_consumeStatusEffect = se;
        }
        string animacion = l.Valor("anim");
        if (animacion != null)
            sd.m_attack.m_attackAnimation = animacion;
        sd.m_attack.m_attackType = Enumerado(l.Valor("attack"), sd.m_attack.m_attackType);
        // draw=<seconds>: a bow the player draws (m_bowDraw), fully in that many seconds at skill 0.
        if (l.Valor("draw") != null)
        {
            sd.m_attack.m_bowDraw = true;
            sd.m_attack.m_drawDurationMin = Numero(l.Valor("draw"));
        }
        // A melee weapon's model (blank: the art is absent) is its "attach" child, with the swing's trail.
        if (Array.IndexOf(ArmasConEstela, sd.m_skillType) >= 0)
            Hijo(go, "attach").AddComponent<MeleeWeaponTrail>();
        // No English text for vanilla items here: the prefab's name stands in for it.
        if (loc.Localize(sd.m_name) == "[" + palabra + "]")
            loc.AddWord(palabra, l.Nombre);
        return go;
    }

    private static GameObject CrearPieza(Linea l)
    {
        GameObject go = NuevoPrefab(l.Nombre);
        go.layer = Capa("piece");
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<BoxCollider>();
        Piece pieza = go.AddComponent<Piece>();
        pieza.m_name = l.Valor("name") ?? "$piece_" + l.Nombre.ToLowerInvariant();
        pieza.m_category = Enumerado(l.Valor("cat"), Piece.PieceCategory.Misc);
        go.AddComponent<WearNTear>();
        AnadirComponentes(go, l.Valor("comp"));

        CraftingStation estacion = go.GetComponent<CraftingStation>();
        if (estacion != null)
            estacion.m_name = pieza.m_name;
        Fireplace fuego = go.GetComponent<Fireplace>();
        if (fuego != null)
        {
            fuego.m_name = pieza.m_name;
            GameObject encendido = Hijo(go, "_enabled");
            encendido.layer = Capa("effect_area");
            SphereCollider calor = encendido.AddComponent<SphereCollider>();
            calor.isTrigger = true;
            calor.radius = 3f;
            encendido.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
            fuego.m_enabledObject = encendido;
        }
        // A bed's sleeper lies at its spawn point.
        Bed cama = go.GetComponent<Bed>();
        if (cama != null)
        {
            GameObject punto = Hijo(go, "spawnpoint");
            punto.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            cama.m_spawnPoint = punto.transform;
        }
        // A seat: its sitter sits at its attach point, on top of it.
        Chair silla = go.GetComponent<Chair>();
        if (silla != null)
            Asiento(silla, false);
        // A boat (it doesn't sail): its hull a box of deck=<width>x<length>, and seats=<n> seats on it, in pairs across.
        if (go.GetComponent<Ship>() != null)
        {
            string[] cubierta = l.Valor("deck").Split('x');
            float ancho = Numero(cubierta[0]), largo = Numero(cubierta[1]);
            go.GetComponent<BoxCollider>().size = new Vector3(ancho, 1f, largo);
            int n = (int)Numero(l.Valor("seats"));
            for (int i = 0; i < n; i++)
            {
                GameObject banco = Hijo(go, "seat" + i);
                banco.transform.localPosition = new Vector3((i % 2 == 0 ? -1f : 1f) * (ancho / 2f - 0.5f), 0f, ((i / 2 + 1f) / ((n + 1) / 2 + 1f) - 0.5f) * largo);
                Asiento(banco.AddComponent<Chair>(), true);
            }
        }
        CookingStation parrilla = go.GetComponent<CookingStation>();
        if (parrilla != null)
        {
            parrilla.m_name = pieza.m_name;
            parrilla.m_slots = new[] { Hijo(go, "slot0").transform, Hijo(go, "slot1").transform, Hijo(go, "slot2").transform };
        }
        PrivateArea guarda = go.GetComponent<PrivateArea>();
        if (guarda != null)
        {
            GameObject marcador = Hijo(go, "AreaMarker");
            CircleProjector proyector = marcador.AddComponent<CircleProjector>();
            proyector.m_prefab = Hijo(go, "AreaMarkerSegment");
            guarda.m_areaMarker = proyector;
        }
        Container cofre = go.GetComponent<Container>();
        if (cofre != null)
            cofre.m_name = pieza.m_name;
        // An armour stand: its mannequin (a body whose model is absent art: blank) and a slot for each kind of gear it takes.
        ArmorStand soporte = go.GetComponent<ArmorStand>();
        if (soporte != null)
        {
            GameObject maniqui = Hijo(go, "pose");
            VisEquipment vis = maniqui.AddComponent<VisEquipment>();
            vis.m_bodyModel = Hijo(maniqui, "body").AddComponent<SkinnedMeshRenderer>();
            vis.m_leftHand = Hijo(maniqui, "LeftHand_Attach").transform;
            vis.m_rightHand = Hijo(maniqui, "RightHand_Attach").transform;
            soporte.m_visEquipment = vis;
            void Ranura(VisEquipment.VisSlot sitio, params ItemDrop.ItemData.ItemType[] tipos) =>
                soporte.m_slots.Add(new ArmorStand.ArmorStandSlot { m_slot = sitio, m_supportedTypes = new List<ItemDrop.ItemData.ItemType>(tipos) });
            Ranura(VisEquipment.VisSlot.Helmet, ItemDrop.ItemData.ItemType.Helmet);
            Ranura(VisEquipment.VisSlot.Chest, ItemDrop.ItemData.ItemType.Chest);
            Ranura(VisEquipment.VisSlot.Legs, ItemDrop.ItemData.ItemType.Legs);
            Ranura(VisEquipment.VisSlot.Shoulder, ItemDrop.ItemData.ItemType.Shoulder);
            Ranura(VisEquipment.VisSlot.HandLeft, ItemDrop.ItemData.ItemType.Shield);
            Ranura(VisEquipment.VisSlot.HandRight, ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.Tool, ItemDrop.ItemData.ItemType.Torch);
        }
        return go;
    }

    private static void Asiento(Chair silla, bool barco)
    {
        silla.m_attachPoint = Hijo(silla.gameObject, "attachpoint").transform;
        silla.m_attachPoint.localPosition = new Vector3(0f, 0.5f, 0f);
        silla.m_inShip = barco;
    }

    private static GameObject CrearCriatura(Linea l)
    {
        GameObject go = NuevoPrefab(l.Nombre);
        go.layer = Capa("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        // The body stands on its feet: a capsule from the ground up, of the creature's size (radius= height=; else 0.5 m by 2 m).
        CapsuleCollider capsula = go.AddComponent<CapsuleCollider>();
        capsula.radius = l.Valor("radius") != null ? Numero(l.Valor("radius")) : 0.5f;
        capsula.height = l.Valor("height") != null ? Numero(l.Valor("height")) : 2f;
        capsula.center = new Vector3(0f, capsula.height / 2f, 0f);
        go.AddComponent<ZSyncAnimation>();
        Character c = l.Valor("class") == "Humanoid" ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        if (c is Humanoid)
            go.AddComponent<VisEquipment>();
        c.m_name = l.Valor("name") ?? "$enemy_" + l.Nombre.ToLowerInvariant();
        MonsterAI ai = go.AddComponent<MonsterAI>();
        // A tameable animal (tame=<food>,...): the foods it eats, each keeping it fed fed= seconds; a mount's saddle (saddle=<item>)
        // is a hidden child until it is put on.
        string comidas = l.Valor("tame");
        if (comidas != null)
        {
            Tameable t = go.AddComponent<Tameable>();
            t.m_fedDuration = Numero(l.Valor("fed"));
            foreach (string comida in comidas.Split(','))
                ai.m_consumeItems.Add(s_prefabs[comida].GetComponent<ItemDrop>());
            if (l.Valor("saddle") != null)
            {
                t.m_saddleItem = s_prefabs[l.Valor("saddle")];
                t.m_saddle = Hijo(go, "saddle").AddComponent<Sadle>();
                t.m_saddle.gameObject.SetActive(false);
            }
        }
        // Health, faction, boss and drops as the list gives them; the name word is the prefab's name, as for items.
        if (float.TryParse(l.Valor("health"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float vida))
            c.m_health = vida;
        c.m_faction = Enumerado(l.Valor("faction"), c.m_faction);
        c.m_boss = l.Valor("boss") == "true";
        c.m_flying = l.Valor("fly") == "true";
        // A boss's death sets its world key.
        c.m_defeatSetGlobalKey = l.Valor("key") ?? "";
        // Every creature has its loot table, empty when the list gives no drops.
        CharacterDrop cd = go.AddComponent<CharacterDrop>();
        string drops = l.Valor("drops");
        if (drops != null)
        {
            foreach (string d in drops.Split(','))
            {
                string[] p = d.Split(':');
                if (p.Length < 4 || !s_prefabs.TryGetValue(p[0], out GameObject item))
                    throw new InvalidOperationException("Unknown drop " + d + " on " + l.Nombre);
                cd.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = item,
                    m_amountMin = int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
                    m_amountMax = int.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture),
                    m_chance = float.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture),
                });
            }
        }
        // Its look: an animated body (controller named after it) the ghosts and effects can copy; its weapon, if the list gives one.
        GameObject visual = Hijo(go, "Visual");
        visual.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = l.Nombre };
        Hijo(visual, "body").AddComponent<SkinnedMeshRenderer>();
        string arma = l.Valor("weapon");
        if (arma != null && c is Humanoid h)
        {
            if (!s_prefabs.TryGetValue(arma, out GameObject armaGo))
                throw new InvalidOperationException("Unknown weapon " + arma + " on " + l.Nombre);
            h.m_defaultItems = new[] { armaGo };
        }
        string palabra = c.m_name.Substring(1);
        if (Localization.instance.Localize(c.m_name) == "[" + palabra + "]")
            Localization.instance.AddWord(palabra, l.Nombre);
        return go;
    }

    // A networked object that is neither item, piece nor creature (e.g. the trader Haldor): its listed components.
    private static GameObject CrearProp(Linea l)
    {
        GameObject go = NuevoPrefab(l.Nombre);
        go.AddComponent<ZNetView>();
        go.AddComponent<CapsuleCollider>();
        AnadirComponentes(go, l.Valor("comp"));
        AjustarRecurso(go, l);
        // A pickable gives its item, that many (item=<item> amount=<n>).
        Pickable planta = go.GetComponent<Pickable>();
        if (planta != null)
        {
            planta.m_itemPrefab = s_prefabs[l.Valor("item")];
            planta.m_amount = (int)Numero(l.Valor("amount"));
        }
        return go;
    }

    // A tree, log or rock: its health=, the least tool tier that works on it (tier=), the one damage it takes (takes=chop|pickaxe:
    // the rest bounces off), the log it falls into (log=) and what its DropOnDestroyed lets fall (drops=<item>:<min>:<max>,...: each once).
    private static void AjustarRecurso(GameObject go, Linea l)
    {
        if (l.Valor("health") == null)
            return;
        float salud = Numero(l.Valor("health"));
        int nivel = (int)Numero(l.Valor("tier"));
        HitData.DamageModifiers mods = new HitData.DamageModifiers
        {
            m_blunt = HitData.DamageModifier.Immune, m_slash = HitData.DamageModifier.Immune, m_pierce = HitData.DamageModifier.Immune,
            m_chop = l.Valor("takes") == "chop" ? HitData.DamageModifier.Normal : HitData.DamageModifier.Immune,
            m_pickaxe = l.Valor("takes") == "pickaxe" ? HitData.DamageModifier.Normal : HitData.DamageModifier.Immune,
            m_fire = HitData.DamageModifier.Immune, m_frost = HitData.DamageModifier.Immune, m_lightning = HitData.DamageModifier.Immune,
            m_poison = HitData.DamageModifier.Immune, m_spirit = HitData.DamageModifier.Immune,
        };
        TreeBase arbol = go.GetComponent<TreeBase>();
        if (arbol != null) { arbol.m_health = salud; arbol.m_minToolTier = nivel; arbol.m_damageModifiers = mods; }
        TreeLog tronco = go.GetComponent<TreeLog>();
        if (tronco != null) { tronco.m_health = salud; tronco.m_minToolTier = nivel; tronco.m_damageModifiers = mods; }
        MineRock5 veta = go.GetComponent<MineRock5>();
        if (veta != null) { veta.m_health = salud; veta.m_minToolTier = nivel; veta.m_damageModifiers = mods; }
        Destructible piedra = go.GetComponent<Destructible>();
        if (piedra != null) { piedra.m_health = salud; piedra.m_minToolTier = nivel; piedra.m_damages = mods; }
        string log = l.Valor("log");
        if (arbol != null && log != null)
            arbol.m_logPrefab = s_prefabs.TryGetValue(log, out GameObject t) ? t : throw new InvalidOperationException("Unknown log " + log + " on " + l.Nombre);
        string drops = l.Valor("drops");
        if (drops == null)
            return;
        DropTable tabla = go.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed;
        foreach (string d in drops.Split(','))
        {
            string[] p = d.Split(':');
            if (p.Length < 3 || !s_prefabs.TryGetValue(p[0], out GameObject item))
                throw new InvalidOperationException("Unknown drop " + d + " on " + l.Nombre);
            tabla.m_drops.Add(new DropTable.DropData { m_item = item, m_stackMin = (int)Numero(p[1]), m_stackMax = (int)Numero(p[2]), m_weight = 1f });
        }
        tabla.m_oneOfEach = true;
        tabla.m_dropMin = tabla.m_dropMax = tabla.m_drops.Count;
    }

    private static GameObject CrearEfecto(Linea l)
    {
        GameObject go = NuevoPrefab(l.Nombre);
        AnadirComponentes(go, l.Valor("comp"));
        AjustarTerreno(go, l);
        // A body (ragdoll) goes after its own time; other effects after a few seconds.
        if (go.GetComponent<Ragdoll>() == null)
            go.AddComponent<TimedDestruction>().m_timeout = 5f;
        return go;
    }

    private static GameObject CrearJugador()
    {
        GameObject go = NuevoPrefab("Player");
        go.layer = Capa("player");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        go.AddComponent<ZSyncAnimation>();
        // The body model with its bones (the head among them), where the game hangs what goes on the head.
        VisEquipment vis = go.AddComponent<VisEquipment>();
        SkinnedMeshRenderer cuerpo = Hijo(go, "body").AddComponent<SkinnedMeshRenderer>();
        GameObject caderas = Hijo(go, "Hips");
        GameObject cabeza = Hijo(caderas, "Head");
        cabeza.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        // The arms' lower bones (forearm and its hand), hanging at the sides as in the game's rig: blank transforms.
        foreach (string lado in new[] { "Right", "Left" })
        {
            GameObject antebrazo = Hijo(caderas, lado + "ForeArm");
            antebrazo.transform.localPosition = new Vector3(lado == "Right" ? 0.25f : -0.25f, 1.15f, 0f);
            Hijo(antebrazo, lado + "Hand").transform.localPosition = new Vector3(0f, -0.28f, 0f);
        }
        cuerpo.bones = new[] { caderas.transform, cabeza.transform };
        cuerpo.rootBone = caderas.transform;
        // The body mesh is art the repository lacks: a blank placeholder, bound to the two bones.
        cuerpo.sharedMesh = new Mesh { name = "body", bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity } };
        vis.m_bodyModel = cuerpo;
        // The animated body: its animator, and the clips' events (the attack's speed) on it.
        GameObject visual = Hijo(go, "Visual");
        visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        go.AddComponent<Skills>();
        Player jugador = go.AddComponent<Player>();
        // Fists: the game's PlayerUnarmed item is the player's unarmed weapon.
        if (s_prefabs.TryGetValue("PlayerUnarmed", out GameObject punos))
            jugador.m_unarmedWeapon = punos.GetComponent<ItemDrop>();
        return go;
    }

    // The flat ground around the origin: one heightmap and a solid box on the terrain layer.
    private static void CrearSuelo()
    {
        float lado = WorldGenerator.RadioMundo * 2f;
        GameObject suelo = new GameObject("_Terreno");
        suelo.layer = Capa("terrain");
        suelo.transform.position = PuntoAparicion;
        Heightmap hm = suelo.AddComponent<Heightmap>();
        hm.m_width = (int)lado;
        hm.m_scale = 1f;
        BoxCollider caja = suelo.AddComponent<BoxCollider>();
        caja.size = new Vector3(lado, 1f, lado);
        caja.center = new Vector3(0f, -0.5f, 0f);
    }

    // The HUD as the game's prefab has it: a root, the loading screen, the eitr bar and three food slots.
    private static void CrearHud(GameObject gui)
    {
        GameObject go = Hijo(gui, "Hud");
        go.SetActive(false);
        Hud hud = go.AddComponent<Hud>();
        hud.m_rootObject = Hijo(go, "hudroot");
        hud.m_loadingScreen = Hijo(go, "LoadingBlack").AddComponent<CanvasGroup>();
        hud.m_eitrAnimator = Hijo(hud.m_rootObject, "EitrBar").AddComponent<Animator>();
        GameObject comida = Hijo(hud.m_rootObject, "Food");
        hud.m_foodBars = new Image[3];
        hud.m_foodIcons = new Image[3];
        hud.m_foodTime = new TMP_Text[3];
        for (int i = 0; i < 3; i++)
        {
            GameObject barra = new GameObject("foodbar" + i, typeof(RectTransform), typeof(Image));
            barra.transform.SetParent(comida.transform, false);
            ((RectTransform)barra.transform).anchoredPosition = new Vector2(0f, -40f * i);
            hud.m_foodBars[i] = barra.GetComponent<Image>();
            GameObject icono = new GameObject("foodicon" + i, typeof(RectTransform), typeof(Image));
            icono.transform.SetParent(comida.transform, false);
            ((RectTransform)icono.transform).anchoredPosition = new Vector2(30f, -40f * i);
            hud.m_foodIcons[i] = icono.GetComponent<Image>();
            GameObject tiempo = new GameObject("foodtime" + i, typeof(RectTransform), typeof(TextMeshProUGUI));
            tiempo.transform.SetParent(comida.transform, false);
            ((RectTransform)tiempo.transform).anchoredPosition = new Vector2(60f, -40f * i);
            hud.m_foodTime[i] = tiempo.GetComponent<TextMeshProUGUI>();
        }
        CrearPiezasHud(go, hud, comida);
        go.SetActive(true);
    }

    // The rest of the HUD prefab: its canvas, the health, stamina and eitr bars with their numbers, the status effect list,
    // the 1-8 hotbar, the crosshair's hover text and the key hints.
    private static void CrearPiezasHud(GameObject go, Hud hud, GameObject comida)
    {
        go.AddComponent<Canvas>().sortingOrder = 0;
        hud.m_foodBarRoot = comida;
        GameObject raiz = hud.m_rootObject;

        hud.m_healthPanel = NodoUi(raiz.transform, "healthpanel", new Vector2(-900f, -480f), new Vector2(40f, 200f));
        hud.m_healthBarFast = BarraUi(hud.m_healthPanel, "health_fast", new Color(0.8f, 0.1f, 0.1f), out hud.m_healthText, "HealthText");
        hud.m_staminaBar2Root = NodoUi(raiz.transform, "staminapanel", new Vector2(0f, -400f), new Vector2(200f, 20f));
        hud.m_staminaBar2Fast = BarraUi(hud.m_staminaBar2Root, "stamina_fast", new Color(1f, 0.8f, 0.1f), out hud.m_staminaText, "StaminaText");

        GameObject eitr = hud.m_eitrAnimator.gameObject;
        hud.m_eitrBarRoot = (RectTransform)eitr.AddComponent<RectTransform>();
        hud.m_eitrBarRoot.anchoredPosition = new Vector2(0f, -430f);
        hud.m_eitrBarRoot.sizeDelta = new Vector2(200f, 20f);
        eitr.AddComponent<CanvasGroup>();
        hud.m_eitrBarSlow = BarraUi(hud.m_eitrBarRoot, "eitr_slow", new Color(0.6f, 0.6f, 1f), out TMP_Text _, null);
        hud.m_eitrBarFast = BarraUi(hud.m_eitrBarRoot, "eitr_fast", new Color(0.2f, 0.4f, 1f), out hud.m_eitrText, "EitrText");

        hud.m_statusEffectListRoot = NodoUi(raiz.transform, "StatusEffects", new Vector2(880f, 500f), new Vector2(400f, 60f));
        hud.m_statusEffectTemplate = NodoUi(hud.m_statusEffectListRoot, "StatusEffectTemplate", Vector2.zero, new Vector2(48f, 48f));
        NodoUi(hud.m_statusEffectTemplate, "Icon", Vector2.zero, new Vector2(32f, 32f)).gameObject.AddComponent<Image>();
        NodoUi(hud.m_statusEffectTemplate, "Name", new Vector2(0f, -30f), new Vector2(80f, 16f)).gameObject.AddComponent<TextMeshProUGUI>();
        NodoUi(hud.m_statusEffectTemplate, "TimeText", new Vector2(0f, -46f), new Vector2(80f, 16f)).gameObject.AddComponent<TextMeshProUGUI>();
        hud.m_statusEffectTemplate.gameObject.SetActive(false);

        // The hotbar's element, kept out of the scene's canvases as a prefab is.
        GameObject elemento = new GameObject("HotkeyElement", typeof(RectTransform));
        elemento.SetActive(false);
        ((RectTransform)elemento.transform).sizeDelta = new Vector2(64f, 64f);
        Image fondo = elemento.AddComponent<Image>();
        elemento.AddComponent<Button>().targetGraphic = fondo;
        NodoUi(elemento.transform, "icon", Vector2.zero, new Vector2(48f, 48f)).gameObject.AddComponent<Image>();
        NodoUi(elemento.transform, "binding", new Vector2(-24f, 24f), new Vector2(20f, 16f)).gameObject.AddComponent<TextMeshProUGUI>();
        NodoUi(elemento.transform, "amount", new Vector2(0f, -24f), new Vector2(40f, 16f)).gameObject.AddComponent<TextMeshProUGUI>();
        NodoUi(elemento.transform, "equiped", Vector2.zero, new Vector2(64f, 64f)).gameObject.AddComponent<Image>();
        NodoUi(elemento.transform, "durability", new Vector2(0f, -28f), new Vector2(48f, 4f)).gameObject.SetActive(false);
        NodoUi(elemento.transform, "queued", Vector2.zero, new Vector2(64f, 64f)).gameObject.SetActive(false);
        NodoUi(elemento.transform, "selected", Vector2.zero, new Vector2(64f, 64f)).gameObject.SetActive(false);
        RectTransform barra = NodoUi(raiz.transform, "HotKeyBar", new Vector2(-880f, 480f), new Vector2(560f, 70f));
        HotkeyBar hb = barra.gameObject.AddComponent<HotkeyBar>();
        hb.m_elementPrefab = elemento;

        RectTransform mira = NodoUi(raiz.transform, "crosshair", Vector2.zero, new Vector2(400f, 100f));
        hud.m_hoverName = NodoUi(mira, "HoverText", new Vector2(0f, -60f), new Vector2(400f, 100f)).gameObject.AddComponent<TextMeshProUGUI>();

        RectTransform ayudas = NodoUi(raiz.transform, "KeyHints", new Vector2(700f, -480f), new Vector2(400f, 60f));
        RectTransform combate = NodoUi(ayudas, "CombatHints", Vector2.zero, new Vector2(400f, 60f));
        NodoUi(combate, "Attack", new Vector2(0f, 20f), new Vector2(200f, 20f)).gameObject.AddComponent<TextMeshProUGUI>().text = "Attack  Mouse1";
        NodoUi(combate, "Block", Vector2.zero, new Vector2(200f, 20f)).gameObject.AddComponent<TextMeshProUGUI>().text = "Block  Mouse2";
        ayudas.gameObject.AddComponent<KeyHints>().m_combatHints = combate.gameObject;
    }

    private static RectTransform NodoUi(Transform padre, string nombre, Vector2 pos, Vector2 tam)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform));
        go.transform.SetParent(padre, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchoredPosition = pos;
        rt.sizeDelta = tam;
        return rt;
    }

    // A GuiBar with its fill and, when named, the number shown on it.
    private static GuiBar BarraUi(RectTransform padre, string nombre, Color color, out TMP_Text texto, string nombreTexto)
    {
        RectTransform rt = NodoUi(padre, nombre, Vector2.zero, padre.sizeDelta);
        RectTransform relleno = NodoUi(rt, "bar", Vector2.zero, padre.sizeDelta);
        relleno.gameObject.AddComponent<Image>().color = color;
        GuiBar barra = rt.gameObject.AddComponent<GuiBar>();
        barra.m_bar = relleno;
        texto = null;
        if (nombreTexto != null)
            texto = NodoUi(padre, nombreTexto, Vector2.zero, new Vector2(60f, 20f)).gameObject.AddComponent<TextMeshProUGUI>();
        return barra;
    }

    private static float Numero(string valor)
    {
        return valor != null && float.TryParse(valor, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0f;
    }

    // The melee weapons whose model carries a swing trail.
    private static readonly Skills.SkillType[] ArmasConEstela =
    {
        Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Polearms,
        Skills.SkillType.Spears, Skills.SkillType.Axes,
    };

    // A terrain operation (the hoe's raise_v2): raise=<metres> of ground at its centre within radius=<metres>.
    private static void AjustarTerreno(GameObject go, Linea l)
    {
        TerrainOp op = go.GetComponent<TerrainOp>();
        if (op == null || l.Valor("raise") == null)
            return;
        op.m_settings.m_raise = true;
        op.m_settings.m_raiseDelta = Numero(l.Valor("raise"));
        if (l.Valor("radius") != null)
            op.m_settings.m_raiseRadius = Numero(l.Valor("radius"));
    }

    // The world's vanilla locations: the list's `location` lines (biome=, quantity=, radius=), placed by the world's generation.
    private static void ColocarLugares()
    {
        foreach (Linea l in LeerLista())
        {
            if (l.Tipo != "location") continue;
            ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation
            {
                m_prefabName = l.Nombre,
                m_biome = Enumerado(l.Valor("biome"), Heightmap.Biome.Meadows),
                m_quantity = int.Parse(l.Valor("quantity") ?? "1"),
                m_exteriorRadius = float.Parse(l.Valor("radius") ?? "10", System.Globalization.CultureInfo.InvariantCulture)
            });
        }
        ZoneSystem.instance.GenerateLocations();
    }
}
