/*
 * Boots the guild module as a BepInEx plugin. Awake loads translations, attaches the long-lived
 * components to the plugin's own GameObject, registers Escape-closable windows, hands the guild's
 * callbacks to core travel, shield and patch systems, and adds the console commands. Registration
 * that needs game prefabs waits for Jotunn's OnVanillaPrefabsAvailable event, handled once and
 * then unsubscribed. The remaining classes are console commands: all but the guard-info listing
 * return quietly when there is no local player, and each hands the real work to a manager
 * elsewhere, printing to the console and sometimes the chat.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.IO;
using UnityEngine;

namespace PRIRONOR.Gremio
{
    /// <summary>
    /// Jotunn rejects peers that lack this mod or whose version differs in major or minor number,
    /// so bumping either part of Version splits players into incompatible groups.
    /// </summary>
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("mushokutensei.core", "2.99.87")]
    [BepInDependency("elriren.mushoku.dialogos", "1.18.0")]
    [BepInDependency("mushokutensei.comercio", "1.4.16")]
    [BepInDependency("mushokutensei.teletransporte", BepInDependency.DependencyFlags.SoftDependency)]
    public class MTGremioPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This id both names the plugin for BepInEx and is handed to the shared patcher in Awake.
        /// </summary>
        public const string Guid = "elriren.mushoku.gremio";
        public const string Name = "MT Gremio (Aventureros)";
        public const string Version = "1.69.1";
        private const string GuidTeletransporte = "mushokutensei.teletransporte";

        private void Awake()
        {
            // Info.Location is the plugin DLL path, so translations are read from this assembly
            // and from the folder the DLL sits in, before any component is attached.
            PRIRONOR.Core.I18n.Tr.Load(typeof(MTGremioPlugin).Assembly, System.IO.Path.GetDirectoryName(Info.Location));

            // AddComponent on the plugin's GameObject keeps the board window alive for as long as
            // the plugin is.
            gameObject.AddComponent<PRIRONOR.Gremio.Quests.VentanaTablon>();
            // Gives the Escape handler a check of whether the board is open plus the action that
            // steps back or closes it; the mail window below is registered the same way with a
            // plain close.
            PRIRONOR.Core.VentanasEsc.Registrar(() => PRIRONOR.Gremio.Quests.VentanaTablon.Abierta,
                PRIRONOR.Gremio.Quests.VentanaTablon.VolverOCerrar);
            gameObject.AddComponent<PRIRONOR.Gremio.Correo.VentanaCorreo>();
            gameObject.AddComponent<PRIRONOR.Gremio.Bolsa.Anuncios.Motor>();
            gameObject.AddComponent<PRIRONOR.Gremio.Correo.EntregaPedidos>();
            PRIRONOR.Core.VentanasEsc.Registrar(() => PRIRONOR.Gremio.Correo.VentanaCorreo.Abierta,
                PRIRONOR.Gremio.Correo.VentanaCorreo.Cerrar);
            // Travel settings are bound to this plugin's config file before the camps-on-map
            // setting is read further down.
            PRIRONOR.Gremio.Viajes.ConfigViajes.Enlazar(Config);
            // Core travel receives the guild's place-naming function and toll instance, and the
            // shield system its recovery function, as callbacks rather than direct references.
            PRIRONOR.Core.Viaje.Circulos.RegistrarNombreLugar(PRIRONOR.Gremio.Mundo.NombresCampamento.Nombre);
            PRIRONOR.Core.Viaje.Circulos.RegistrarPeaje(PRIRONOR.Gremio.Viajes.PeajeGremio.Instancia);
            PRIRONOR.Core.Planos.EscudoGremio.RegistrarRecuperador(PRIRONOR.Gremio.Mundo.PiezasEscudoGremio.Recuperar);
            gameObject.AddComponent<PRIRONOR.Gremio.Viajes.RentaCirculos>();
            // Encounter settings are bound before the two encounter components that follow are
            // attached.
            PRIRONOR.Gremio.Encuentros.ConfigEncuentros.Enlazar(Config);
            gameObject.AddComponent<PRIRONOR.Gremio.Encuentros.GruposAventureros>();
            gameObject.AddComponent<PRIRONOR.Gremio.Encuentros.BandasBarbaras>();
            // The shared patcher receives this plugin's id, this assembly and its logger.
            PRIRONOR.Core.Parches.Aplicar(Guid, typeof(MTGremioPlugin).Assembly, Logger);
            PRIRONOR.Gremio.Quests.EnlaceGremioCore.Iniciar();

            // Prefab-based registration cannot run yet because game prefabs are not loaded during
            // Awake; it is deferred to this event.
            PrefabManager.OnVanillaPrefabsAvailable += OnPrefabsAvailable;
            gameObject.AddComponent<PRIRONOR.Gremio.Mundo.ColocadorGremios>();
            gameObject.AddComponent<PRIRONOR.Gremio.Encuentros.ColocadorGuaridas>();
            // Checked once at startup, so changing this setting later neither adds nor removes the
            // camp sighting component until the next load.
            if (PRIRONOR.Gremio.Viajes.ConfigViajes.CampamentosEnMapa.Value)
            {
                gameObject.AddComponent<PRIRONOR.Gremio.Mundo.AvistadorCampamentos>();
            }

            // Commands are added through Jotunn's CommandManager; each needs a distinct Name to be
            // reachable from the console.
            CommandManager.Instance.AddConsoleCommand(new PRIRONOR.Gremio.Mundo.CampamentosCommand());

            CommandManager.Instance.AddConsoleCommand(new PartyConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new GremioRankingConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new GremioStatusConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new GremioClaimConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new GremioMarketConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new GremioBuyConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new GremioHealConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new GremioBountiesConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new PRIRONOR.Gremio.Viajes.PuestoCommand());
            CommandManager.Instance.AddConsoleCommand(new PRIRONOR.Gremio.Encuentros.EncuentrosCommand());
            CommandManager.Instance.AddConsoleCommand(new PRIRONOR.Gremio.Encuentros.BandasCommand());
            CommandManager.Instance.AddConsoleCommand(new PRIRONOR.Gremio.Encuentros.GuaridaCommand());
            CommandManager.Instance.AddConsoleCommand(new GremioAcceptBountyConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new GremioHuntBountyConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new GremioGuardiasConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new GremioSpawnGuardiaConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new GremioSpawnAventureroConsoleCommand());

            Debug.Log($"[MT.Gremio] {Name} v{Version} cargado.");
        }

        /// <summary>
        /// Unsubscribing first keeps every registration below from running a second time if the
        /// event is raised again.
        /// </summary>
        private void OnPrefabsAvailable()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnPrefabsAvailable;
            PRIRONOR.Gremio.Guardias.AventureroGremio.Registrar();
            // Passes the guard check as a predicate, so the dialogue wheel can treat guild guards
            // as NPCs that can be talked to.
            PRIRONOR.Dialogos.Rueda.ConversacionNpc.RegistrarConversable(PRIRONOR.Gremio.Guardias.GuardiaGremio.EsGuardia);
            PRIRONOR.Gremio.Quests.Afiliacion.Registrar();
            PRIRONOR.Gremio.Bolsa.Anuncios.Registrar();
            PRIRONOR.Gremio.Pieces.TablonGremio.Register();
            PRIRONOR.Gremio.Comercio.PuestoMercadoGremio.Register();
            PRIRONOR.Gremio.Comercio.TiendaArmasGremio.Register();
            PRIRONOR.Gremio.Correo.PiezaBuzon.Register();
            PRIRONOR.Gremio.Viajes.PuestoPergaminos.Register();

            // The ancient circle prefab may be absent, in which case nothing is added; the
            // component check avoids attaching a second PuestoQueCrece when one is already there.
            var antiguo = PrefabManager.Instance.GetPrefab("MT_CirculoAntiguo");
            if (antiguo != null && antiguo.GetComponent<PRIRONOR.Gremio.Viajes.PuestoQueCrece>() == null)
            {
                antiguo.AddComponent<PRIRONOR.Gremio.Viajes.PuestoQueCrece>();
            }
            PRIRONOR.Gremio.Bounties.BountyHumanoManager.RegisterPrefabs();
            PRIRONOR.Gremio.Pieces.EstandarteGuardia.Register();
            PRIRONOR.Gremio.Pieces.MueblesGremio.Register();
            PRIRONOR.Gremio.Guardias.GuardiaManager.RegisterPrefabs();
            PRIRONOR.Gremio.Encuentros.BandasBarbaras.RegistrarPrefabs();
            PRIRONOR.Gremio.Encuentros.GuaridasBandidas.RegistrarPrefabs();
            PRIRONOR.Gremio.Mundo.GremiosEnMundo.RegistrarPrefabs();
            PRIRONOR.Gremio.Mundo.PuertosEnMundo.RegistrarPrefabs();
        }
    }

    // --- CONSOLE COMMANDS ---

    public class PartyConsoleCommand : ConsoleCommand
    {
        public override string Name => "party";
        public override string Help => "Companions following you (max 4, Orsted and other Powers included)";

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null) return;
            // Two separate figures are shown: used following slots and the length of the member
            // list; the 4 in the message is written here, not read from PartyManager.
            int count = PRIRONOR.Gremio.Companions.PartyManager.GetCurrentPartyCount(Player.m_localPlayer);
            var party = PRIRONOR.Gremio.Companions.PartyManager.GetPartyMembers(Player.m_localPlayer);
            Console.instance?.Print($"Party: {count}/4 following slots used ({party.Count} nearby). Details: mt_party");
        }
    }

    public class GremioRankingConsoleCommand : ConsoleCommand
    {
        public override string Name => "gremio_ranking";
        public override string Help => "Muestra la tabla de clasificación de aventureros del gremio (F a S)";

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null) return;
            string table = PRIRONOR.Gremio.Ranking.GuildRankingManager.GetRankingTableString(Player.m_localPlayer);
            // The same table goes to the console and, when a chat exists, to the chat log through
            // its Terminal base class.
            Console.instance?.Print(table);
            ((Terminal)global::Chat.instance)?.AddString(table);
        }
    }

    public class GremioStatusConsoleCommand : ConsoleCommand
    {
        public override string Name => "gremio_status";
        public override string Help => "Muestra tu rango, puntos de gremio y contrato de caza activo";

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var rango = PRIRONOR.Gremio.Quests.GuildQuestManager.GetPlayerRank(player);
            int puntos = PRIRONOR.Gremio.Quests.GuildQuestManager.GetPlayerPoints(player);
            int kills = PRIRONOR.Gremio.Quests.GuildQuestManager.GetPlayerTotalKills(player);
            var activos = PRIRONOR.Gremio.Quests.Contratos.Activos(player);
            Console.instance?.Print("=== ESTADO DEL GREMIO ===");
            Console.instance?.Print($"Rango: {rango} | Puntos: {puntos} | Bajas totales: {kills}");
            // Only contracts whose id resolves to a quest are printed; unknown ids are skipped
            // without a message.
            foreach (var c in activos)
            {
                var quest = PRIRONOR.Gremio.Quests.GuildQuestManager.GetQuestById(c.Id);
                if (quest != null)
                {
                    // Proofs show requested count only for contracts with ConPruebas; e.g.
                    // TargetCount 10, PruebasPedidas 3, 4 kills, 1 collected and ConPruebas false
                    // prints "(4/10, pruebas 1/0)".
                    Console.instance?.Print($"Contrato: {PRIRONOR.Core.I18n.Tr.Get(quest.TitleKey)} ({c.Bajas}/{quest.TargetCount}, pruebas {c.Recogidas}/{(c.ConPruebas ? quest.PruebasPedidas : 0)})");
                }
            }
            // Checked against the raw list, so if every active contract has an unknown id, neither
            // a contract line nor this message appears.
            if (activos.Count == 0)
            {
                Console.instance?.Print("Sin contratos. Acércate al Tablón del Gremio.");
            }
        }
    }

    public class GremioClaimConsoleCommand : ConsoleCommand
    {
        public override string Name => "gremio_claim";
        public override string Help => "Reclama la recompensa de tu misión de caza completada";

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Compatibilidad con el comando antiguo: cobra cada completado disponible.
            foreach (var c in PRIRONOR.Gremio.Quests.Contratos.Activos(player).ToArray())
            {
                // The loop runs over a copy taken with ToArray, so Cobrar can change the active
                // list without breaking the enumeration; whether a contract actually pays is left
                // to Cobrar.
                PRIRONOR.Gremio.Quests.Contratos.Cobrar(player, c.Id);
            }
        }
    }

    public class GremioMarketConsoleCommand : ConsoleCommand
    {
        public override string Name => "gremio_mercado";
        public override string Help => "Muestra el catálogo de mercaderes del gremio (boticario, minero, herrero)";

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null) return;
            // Only needs a local player; the catalogue text itself is produced by the market
            // class.
            PRIRONOR.Gremio.Comercio.PuestoMercadoGremio.MostrarCatalogo(Player.m_localPlayer);
        }
    }

    public class GremioBuyConsoleCommand : ConsoleCommand
    {
        public override string Name => "gremio_buy";
        public override string Help => "Compra un artículo del mercado del gremio con oro. Uso: gremio_buy [id]";

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null) return;
            // With no argument only the usage hint is printed; when several are given, only the
            // first is passed on as the item id.
            if (args.Length == 0)
            {
                Console.instance?.Print("Uso: gremio_buy [id]. Usa 'gremio_mercado' para ver la lista de IDs.");
                return;
            }
            PRIRONOR.Gremio.Comercio.PuestoMercadoGremio.ComprarArticulo(Player.m_localPlayer, args[0]);
        }
    }

    public class GremioHealConsoleCommand : ConsoleCommand
    {
        public override string Name => "gremio_curar";
        public override string Help => "Contrata la curación del curandero del gremio para ti y tu party (25 Oro)";

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null) return;
            // The price named in Help is only text; the actual charge and who gets healed are
            // decided by ServicioCurandero.
            PRIRONOR.Gremio.Comercio.ServicioCurandero.Curar(Player.m_localPlayer);
        }
    }

    public class GremioBountiesConsoleCommand : ConsoleCommand
    {
        public override string Name => "gremio_bounties";
        public override string Help => "Muestra los carteles de forajidos humanos buscados por la justicia del gremio";

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null) return;
            // Like the ranking command, the list goes to both the console and the chat.
            string msg = PRIRONOR.Gremio.Bounties.BountyHumanoManager.GetBountiesListString(Player.m_localPlayer);
            Console.instance?.Print(msg);
            ((Terminal)global::Chat.instance)?.AddString(msg);
        }
    }

    public class GremioAcceptBountyConsoleCommand : ConsoleCommand
    {
        public override string Name => "gremio_bounty";
        public override string Help => "Acepta un contrato de cazarrecompensas contra un forajido humano. Uso: gremio_bounty [id]";

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null) return;
            // Without an id nothing is accepted; any extra arguments after the first are ignored.
            if (args.Length == 0)
            {
                Console.instance?.Print("Uso: gremio_bounty [id]. Usa 'gremio_bounties' para ver los fugitivos.");
                return;
            }
            PRIRONOR.Gremio.Bounties.BountyHumanoManager.AceptarBounty(Player.m_localPlayer, args[0]);
        }
    }

    public class GremioHuntBountyConsoleCommand : ConsoleCommand
    {
        public override string Name => "gremio_hunt";
        public override string Help => "Rastrea e invoca al forajido en las proximidades para batirte en combate. Uso: gremio_hunt [id]";

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null) return;
            if (args.Length == 0)
            {
                Console.instance?.Print("Uso: gremio_hunt [id].");
                return;
            }
            // Whether the id is an accepted bounty and where the outlaw appears are decided by
            // SpawnForajido.
            PRIRONOR.Gremio.Bounties.BountyHumanoManager.SpawnForajido(Player.m_localPlayer, args[0]);
        }
    }

    public class GremioGuardiasConsoleCommand : ConsoleCommand
    {
        public override string Name => "gremio_guardias";
        public override string Help => "Información sobre los tipos de guardias centinelas del gremio disponibles";

        /// <summary>
        /// Prints fixed text with no player check; the health, prices and unlock bosses are
        /// literals here, not read from the guard prefabs.
        /// </summary>
        public override void Run(string[] args)
        {
            Console.instance?.Print("=== GUARDIAS DEL GREMIO ===");
            Console.instance?.Print("• Infantry: iron sword and shield (600 HP) — 50 gold, after the Elder");
            Console.instance?.Print("• Archer: bow (450 HP) — 60 gold, after the Elder");
            Console.instance?.Print("• Captain: black metal greatsword (1200 HP) — 150 gold, after Moder");
            Console.instance?.Print("Build a Guard Banner with the hammer: [E] hires, [Shift+E] changes type. Max 4 per banner.");
            Console.instance?.Print("A following guard uses one of your 4 party slots; they grow stronger as the world advances.");
        }
    }

    public class GremioSpawnGuardiaConsoleCommand : ConsoleCommand
    {
        public override string Name => "gremio_spawn_guardia";
        /// <summary>
        /// Marked as a cheat, so Jotunn only runs it when cheats are enabled.
        /// </summary>
        public override bool IsCheat => true;
        public override string Help => "Invoca a un guardia centinela cerca de ti. Uso: gremio_spawn_guardia [infanteria|arquero|capitan]";

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Input is lowercased and anything other than arquero or capitan falls back to
            // infantry while the message echoes the typed word: "ARQUERO" gives the archer,
            // "caballero" spawns infantry and prints "Guardia 'caballero' invocado."
            string tipo = args.Length > 0 ? args[0].ToLower() : "infanteria";
            string prefabName = "MT_Guardia_Infanteria";
            if (tipo == "arquero")
            {
                prefabName = "MT_Guardia_Arquero";
            }
            else if (tipo == "capitan")
            {
                prefabName = "MT_Guardia_Capitan";
            }

            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            // A missing prefab ends the command with no message, unlike the adventurer command,
            // which reports it.
            if (prefab != null)
            {
                // The spawn point is two metres in front of the player, at the player's height.
                Vector3 pos = player.transform.position + player.transform.forward * 2f;
                // The arrival call is made at the same point, before the guard is instantiated
                // there.
                PRIRONOR.Core.Npc.LlegadaNpc.Aparecer(pos);
                // The guard takes the player's rotation, so it faces the same way the player does.
                UnityEngine.Object.Instantiate(prefab, pos, player.transform.rotation);
                Console.instance?.Print("Guardia '" + tipo + "' invocado.");
            }
        }
    }

    public class GremioSpawnAventureroConsoleCommand : ConsoleCommand
    {
        public override string Name => "gremio_spawn_aventurero";
        public override bool IsCheat => true;
        public override string Help => "Spawn a Guild adventurer (ally, free, gear of the world stage) next to you";

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Spawning needs the MT_Aventurero prefab to have been registered earlier; when the
            // lookup fails, the command prints a notice and stops.
            GameObject prefab = PrefabManager.Instance.GetPrefab("MT_Aventurero");
            if (prefab == null)
            {
                Console.instance?.Print("Adventurer prefab not found.");
                return;
            }
            Vector3 pos = player.transform.position + player.transform.forward * 2f;
            PRIRONOR.Core.Npc.LlegadaNpc.Aparecer(pos);
            // LookRotation of the negated forward vector turns the adventurer to face back toward
            // the player.
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-player.transform.forward));
            Console.instance?.Print("Adventurer spawned.");
        }
    }
}
