/*
 * Declares the enums and one interface shared by the battle-art code, with every enum member
 * pinned to an explicit integer.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core.Habilidades;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>Los tres estilos de arte de batalla.</summary>
    public enum Estilo
    {
        Espada = 0,
        Agua   = 1,
        Norte  = 2,
    }

    /// <summary>
    /// Forma has two members, 0 and 1, so default(Forma) is Vuelo.
    /// </summary>
    public enum Forma
    {
        Vuelo = 0,
        Anillo = 1,
    }

    /// <summary>
    /// Implementers expose DanoTick with both a getter and a setter, so callers can read it and
    /// reassign it.
    /// </summary>
    public interface IDanoPorTick
    {
        float DanoTick { get; set; }
    }

    public enum Arte
    {
        /// <summary>
        /// Numbering starts at 1, so default(Arte), which is 0, matches no named member.
        /// </summary>
        Corriente = 1,
        EspejoDelAgua = 2,
        Contracorriente = 3,
        Remolino = 4,
        AguasQuietas = 5,
    }

    public enum ArteArco
    {
        /// <summary>
        /// Values skip 4: casting 4 to ArteArco gives a value with no name, and Enum.IsDefined
        /// returns false for it.
        /// </summary>
        Perforante = 1,
        Lluvia = 2,
        Dios = 3,
        Retirada = 5,
        Atadura = 6,
    }

    public enum ArteArmaId
    {
        LanzaEmbestida = 1,
        LanzaPertiga = 2,
        MazaSismo = 3,
        MazaGiro = 4,
        HachaHendidura = 5,
        HachaTorbellino = 6,
        DagaDanza = 7,
        DagaAbanico = 8,
        AtgeirBarrido = 9,
        AtgeirVendaval = 10,
        LanzaGuardia = 11,
        LanzaDragon = 12,
        MazaInamovible = 13,
        MazaDemoledor = 14,
        HachaSed = 15,
        HachaBumeran = 16,
        DagaContra = 17,
        DagaSombra = 18,
        AtgeirMolino = 19,
        AtgeirSiega = 20,
    }

    public enum Logro
    {
        PrimerGolpe = 0,
        MuerteRapida = 1,
        GolpeCorriendo = 2,
        CadenaCompleta = 3,
        ParryPerfecto = 4,
        Contraataque = 5,
        EsquivaLimite = 6,
        Espalda = 7,
        Tambaleado = 8,
        MuerteOtraArma = 9,
        CambioArma = 10,
        Desarmado = 11,
        Secundario = 12,
    }

    public enum Tecnica
    {
        /// <summary>
        /// Ninguna is 0, so an unset Tecnica field reads as Ninguna.
        /// </summary>
        Ninguna = 0,
        TajoAire = 1,
        Supersonica = 2,
        LunaCreciente = 3,
        LuzLarga = 4,
        CorteRio = 5,
        RemolinoNorte = 6,
        EstocadaViento = 7,
        DanzaCorriente = 8,
        TormentaAcero = 9,
        CorteHechizo = 10,
        PasoViento = 11,
        FiloSangrante = 12,
        GuardiaHierro = 13,
        Nagare = 14,
        RupturaMana = 15,
        LuchaDesesperada = 16,
        Iai = 17,
        GolpeCerteo = 18,
        FiloAcero = 19,
        PunoCienaga = 20,
        JuicioTrueno = 21,
        MareaHelada = 22,
        IraNorte = 23,
        RebotesAgua = 24,
        ReboteNorte = 25,
        Segador = 26,
        Magica = 27,
    }

    public enum Utilidad
    {
        /// <summary>
        /// These eight values, 0 to 7, are the Id values of the eight entries in
        /// UtilidadesEspada.Todas, one each.
        /// </summary>
        AsaltoRey = 0,
        SegundoAliento = 1,
        Respiracion = 2,
        UltimoSuspiro = 3,
        Berserker = 4,
        Rugido = 5,
        Humo = 6,
        Rompeguardia = 7,
    }
}
