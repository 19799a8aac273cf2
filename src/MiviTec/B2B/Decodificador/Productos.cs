namespace MiviTec.B2B.Decodificador
{
    /// <summary>
    /// Holds one ShipmentLineItem as Proc_3b18Det reads it. Every value stays raw XML text.
    /// CantidadComercial must parse as an int before it is used.
    /// </summary>
    class Productos
    {
        /// <summary>
        /// Renglon
        /// </summary>
        public string Renglon;

        /// <summary>
        /// PaisOrigen
        /// </summary>
        public string PaisOrigen;

        /// <summary>
        /// Claveproducto
        /// </summary>
        public string Claveproducto;
        /// <summary>
        /// Descripcion
        /// </summary>
        public string Descripcion;
        /// <summary>
        /// Moneda
        /// </summary>
        public string Moneda;
        /// <summary>
        /// ValorComercial
        /// </summary>
        public string ValorComercial;

        /// <summary>
        ///ValorUnitario
        /// </summary>
        public string ValorUnitario= "0";


        /// <summary>
        ///UnidadComercial
        /// </summary>
        public string UnidadComercial;

        /// <summary>
        /// CantidadComercial
        /// </summary>
        public string CantidadComercial;

        /// <summary>
        /// FraccionHts
        /// </summary>
        public string FraccionHts;

        /// <summary>
        /// Serie
        /// </summary>
        public string Serie;

    }
}
