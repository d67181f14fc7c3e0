namespace PRIRONOR.Core
{
    /// <summary>
    /// Estado general de interfaz y entrada del juego: la entrada está libre si el jugador
    /// vive y no hay chat, consola, menús ni ventanas abiertas.
    /// </summary>
    public static class EntradaJuego
    {
        /// <summary>
        /// A null or dead player is never free. A missing Chat counts as no focus, and an unset
        /// OtroMenuAbierto counts as no other menu open.
        /// </summary>
        public static bool Libre(Player p)
        {
            return p != null && !p.IsDead()
                && (Chat.instance == null || !Chat.instance.HasFocus())
                && !global::Console.IsVisible() && !Menu.IsVisible()
                && !InventoryGui.IsVisible() && !TextInput.IsVisible()
                && !global::Minimap.IsOpen() && !StoreGui.IsVisible()
                && !Diario.DiarioVentana.Abierto
                && !(Diario.DiarioVentana.OtroMenuAbierto?.Invoke() ?? false);
        }
    }
}
