using System.Collections.Generic;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Planos;
using Jotunn.Extensions;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PRIRONOR.Core.Npc
{
    // Los compañeros respetan a los animales y les dan de comer.
    // - Respetar: un sello persistente (ZDO) en el compañero; el FindEnemy de los animales
    //   salvajes lo lee y no lo toma por objetivo.
    // - Alimentar: si hay un animal salvaje cerca con hambre, el compañero saca del fardo
    //   algo que ese animal come y se lo deja en el suelo delante.
    // - AvivarFuego: echa combustible del fardo a la hoguera más cercana.
    public static class DomaNpc
    {
        /// <summary>
        /// Key of the persistent seal in each companion's ZDO; renaming it drops seals already
        /// saved.
        /// </summary>
        const string ZdoRespetar = "mt_npc_respetar_animales";
        public const float RadioAnimal = 20f;
        public const float RadioFuego = 15f; // la hoguera más cercana dentro de este radio
        public const float RadioGrupo = 40f;
        public const float LanzarDelante = 1.2f;
        public const float Calma = 10f; // se reubican a este radio si el punto de atención le queda encima

        static readonly List<Character> EnDoma = new List<Character>(4);
        static float _listaEn;

        /// <summary>
        /// Wild means untamed, not a player, and able to be tamed at all.
        /// </summary>
        public static bool Salvaje(Character c) =>
            c != null && !c.IsTamed() && !(c is Player) && c.GetComponent<Tameable>() != null;

        public static bool Respeta(Character npc)
        {
            var z = npc != null ? npc.GetComponent<ZNetView>() : null;
            // Default false: an invalid or missing view reads as not respecting.
            return z != null && z.IsValid() && z.GetZDO().GetBool(ZdoRespetar, false);
        }

        static void Refrescar()
        {
            // Rebuilt at most once a second; entries can be destroyed in between, hence the null
            // check when reading.
            if (Time.time < _listaEn) return;
            _listaEn = Time.time + 1f;
            EnDoma.Clear();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsDead() && Presas.EnDoma(c)) EnDoma.Add(c);
            }
        }

        // El animal en doma más cercano al punto. La lista se renueva cada segundo.
        public static Character AnimalEnDoma(Vector3 p, float radio)
        {
            Refrescar();
            Character mejor = null;
            // Squared distances throughout, so a 20 m radius compares against 400.
            float md = radio * radio;
            for (int i = 0; i < EnDoma.Count; i++)
            {
                var c = EnDoma[i];
                if (c == null) continue; // murió entre renovaciones
                float d = (c.transform.position - p).sqrMagnitude;
                if (d < md)
                {
                    md = d;
                    mejor = c;
                }
            }
            return mejor;
        }

        // Si el destino queda a menos de 10 m del animal, se aparta hasta el radio de calma
        // en la misma dirección, conservando la altura del destino.
        public static Vector3 Apartar(Vector3 destino, Character animal)
        {
            if (animal == null) return destino;
            var d = destino - animal.transform.position;
            d.y = 0f;
            // 100 is 10², the same as Calma; change both together. Example: a destination 4 m east
            // of the animal moves to 10 m east, at its own height.
            if (d.sqrMagnitude >= 100f) return destino;
            // A destination right on the animal gets a fixed direction instead of normalizing a
            // zero vector.
            if (d.sqrMagnitude < 0.01f) d = Vector3.forward;
            return animal.transform.position + d.normalized * Calma
                + Vector3.up * (destino.y - animal.transform.position.y);
        }

        // Una de las respuestas al ser acariciados, al azar.
        public static string Animo() => Tr.Get("core_doma_animo_" + Random.Range(1, 4));

        public static int Respetar(Player p, bool si)
        {
            int hechos = 0;
            // Todos los compañeros del jugador a menos de 40 m reciben el sello.
            foreach (var c in Character.GetAllCharacters())
            {
                var comp = c != null ? c.GetComponent<CompaneroNpc>() : null;
                if (comp == null || c.IsDead() || comp.LiderId != p.GetPlayerID()) continue;
                // 1600 is 40², matching RadioGrupo.
                if ((c.transform.position - p.transform.position).sqrMagnitude > 1600f) continue; // a 40 m
                var z = c.GetComponent<ZNetView>();
                if (z == null || !z.IsValid()) continue;
                // Ownership is claimed before the seal is written.
                if (!z.IsOwner()) z.ClaimOwnership();
                z.GetZDO().Set(ZdoRespetar, si);
                // el que ya persigue a un animal salvaje deja de hacerlo.
                if (si && c.GetBaseAI() is MonsterAI ma && Salvaje(ma.GetTargetCreature())) Campos.ObjetivoIA(ma) = null;
                // Counts only companions whose seal was actually written; invalid views are
                // skipped before this.
                hechos++;
            }
            p.Message(MessageHud.MessageType.Center, Tr.Get(si ? "core_doma_respect_on" : "core_doma_respect_off", hechos));
            return hechos;
        }

        // Le deja al animal salvaje más cercano, si tiene hambre, algo que sabe comer.
        public static void Alimentar(Character npc)
        {
            var animal = AnimalCercano(npc.transform.position);
            if (animal == null) { Decir(npc, Tr.Get("core_doma_no_animal")); return; }
            var tb = animal.GetComponent<Tameable>();
            // An animal without Tameable is treated as hungry.
            if (tb != null && !tb.IsHungry())
            {
                Decir(npc, Tr.Get("core_doma_not_hungry"));
                return;
            }

            if (!(animal.GetBaseAI() is MonsterAI mai) || mai.m_consumeItems == null || mai.m_consumeItems.Count == 0)
            {
                Decir(npc, Tr.Get("core_doma_no_food_type"));
                return;
            }

            // La comida cae al suelo junto al animal, del lado del compañero.
            var fardo = npc.GetComponent<MochilaNpc>();
            foreach (var it in mai.m_consumeItems)
            {
                // The first item the pack can supply wins; Sacar takes one, and exactly one is
                // dropped.
                if (it == null || fardo == null || !fardo.Sacar(it.gameObject.name)) continue;
                var lado = npc.transform.position - animal.transform.position;
                lado.y = 0f;
                var donde = animal.transform.position
                    + (lado.sqrMagnitude > 0.01f ? lado.normalized : Vector3.forward) * LanzarDelante
                    + Vector3.up * 0.4f;
                // The dropped item gets a clone of the prefab's item data.
                ItemDrop.DropItem(it.m_itemData.Clone(), 1, donde, Quaternion.identity);
                Gesto(npc, animal.transform.position);
                Decir(npc, Tr.Get("core_doma_food_ok", Tr.Localize(it.m_itemData.m_shared.m_name)));
                return;
            }
            // Up to three distinct localized names, duplicates skipped.
            Decir(npc, Tr.Get("core_doma_food_need", Nombres(mai.m_consumeItems, 3)));
        }

        // La hoguera más cercana, con hueco para más combustible.
        public static void AvivarFuego(Character npc)
        {
            var fuego = FuegoCercano(npc.transform.position);
            if (fuego == null || fuego.m_fuelItem == null) { Decir(npc, Tr.Get("core_doma_no_fire")); return; }
            var z = fuego.GetComponent<ZNetView>();
            // Fuel is read from the ZDO; an invalid view counts as empty.
            float ahora = z != null && z.IsValid() ? z.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
            // Floored: max 10 with 7.5 loaded leaves room for 2.
            int falta = Mathf.FloorToInt(fuego.m_maxFuel - ahora);
            if (fuego.m_infiniteFuel || falta <= 0) { Decir(npc, Tr.Get("core_doma_fire_full")); return; }
            int puestos = 0;
            // El combustible se saca del fardo de uno en uno y AddFuel lo echa todo de una vez.
            var fardo = npc.GetComponent<MochilaNpc>();
            string prefab = fuego.m_fuelItem.gameObject.name;
            while (puestos < falta && fardo != null && fardo.Sacar(prefab)) puestos++;
            string nombre = Tr.Localize(fuego.m_fuelItem.m_itemData.m_shared.m_name);
            if (puestos == 0) { Decir(npc, Tr.Get("core_doma_fire_need", nombre)); return; }
            fuego.AddFuel(puestos);
            Gesto(npc, fuego.transform.position);
            Decir(npc, Tr.Get("core_doma_fire_ok", puestos, nombre));
        }

        // ¿Es una provisión de animal? Todo lo que comen las criaturas domables y lo que
        // queman las hogueras, calculado una vez de los prefabs cargados.
        public static bool EsProvision(string id)
        {
            // Stays null until ZNetScene exists, so it is retried; once built it is never rebuilt.
            if (_provisiones == null) _provisiones = Provisiones();
            return _provisiones != null && id != null && _provisiones.Contains(id);
        }

        static HashSet<string> _provisiones;

        static HashSet<string> Provisiones()
        {
            if (ZNetScene.instance == null) return null;
            var ids = new HashSet<string>();
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                if (p == null) continue;
                var ai = p.GetComponent<MonsterAI>();
                if (ai != null && ai.m_consumeItems != null && p.GetComponent<Tameable>() != null)
                    foreach (var it in ai.m_consumeItems) if (it != null) ids.Add(it.gameObject.name);
                var hoguera = p.GetComponent<Fireplace>();
                if (hoguera != null && hoguera.m_fuelItem != null) ids.Add(hoguera.m_fuelItem.gameObject.name);
            }
            return ids;
        }

        // El animal salvaje vivo más cercano a menos de 20 m.
        static Character AnimalCercano(Vector3 p)
        {
            Character mejor = null;
            // 20² matches RadioAnimal.
            float md = 20f * 20f;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !Salvaje(c)) continue;
                float d = (c.transform.position - p).sqrMagnitude;
                if (d < md)
                {
                    md = d;
                    mejor = c;
                }
            }
            return mejor;
        }

        // Busca colliders de piezas y estáticos en el radio y se queda con la hoguera más cercana.
        static Fireplace FuegoCercano(Vector3 p)
        {
            // Layer mask computed once on first use.
            if (_capas < 0) _capas = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid");
            Fireplace mejor = null;
            float md = float.MaxValue;
            int n;
            while ((n = Physics.OverlapSphereNonAlloc(p, RadioFuego, Cerca, _capas)) == Cerca.Length) Cerca = new Collider[Cerca.Length * 2];
            for (int i = 0; i < n; i++)
            {
                // Searched in parents because the hit collider may sit on a child of the
                // fireplace.
                var f = Cerca[i] != null ? Cerca[i].GetComponentInParent<Fireplace>() : null;
                if (f == null) continue; // suelos, paredes y demás piezas
                float d = (f.transform.position - p).sqrMagnitude;
                if (d < md)
                {
                    md = d;
                    mejor = f;
                }
            }
            return mejor;
        }

        static Collider[] Cerca = new Collider[64];
        static int _capas = -1;

        static string Nombres(List<ItemDrop> items, int max)
        {
            var l = new List<string>(max);
            foreach (var it in items)
            {
                if (it == null) continue;
                string n = Tr.Localize(it.m_itemData.m_shared.m_name);
                if (!l.Contains(n)) l.Add(n);
                if (l.Count >= max) break;
            }
            return string.Join(", ", l.ToArray());
        }

        static void Gesto(Character npc, Vector3 hacia)
        {
            var d = hacia - npc.transform.position;
            d.y = 0f;
            if (d.sqrMagnitude > 0.01f) npc.SetLookDir(d.normalized, 0f);
            npc.GetComponent<ZSyncAnimation>()?.SetTrigger("emote_point");
        }

        static void Decir(Character npc, string texto)
        {
            // Text floats 2.2 m above the head, is visible within RadioAnimal and lasts 4 s.
            Chat.instance?.SetNpcText(npc.gameObject, Vector3.up * 2.2f, RadioAnimal, 4f, npc.GetHoverName(), texto, false);
        }
    }
}
