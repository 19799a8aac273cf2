/*
 * Holds the fields of one serial-numbered product line and provides two typed lists built on
 * CollectionBase, one of Productos and one of SerialProduct. Both lists add items, remove them by
 * position and read or replace them through an indexer.
 */
using System;
using System.Collections.Generic;

namespace MiviTec.B2B.Decodificador
{
    internal class SerialProduct
    {
        public String Renglon;
        public String Claveproducto;
        public String NumerodeSerie;
        public String Consec_Serie;
        /// <summary>
        /// Valor and ValorUnitario start as the string "0", while the other fields start as null.
        /// </summary>
        public String Valor = "0";
        public String ValorUnitario = "0";
    }

    internal class ProductoCollection : System.Collections.CollectionBase
    {      

        public void Add(Productos objProducto)
        {
            List.Add(objProducto);
        }

        /// <summary>
        /// An index outside 0..Count-1 is ignored instead of throwing. Both comparisons are always
        /// evaluated because of the non-short-circuit &amp;.
        /// </summary>
        public void Remove(int index)
        {
            if (index <= Count - 1 & index >= 0)
            {
                List.RemoveAt(index);
            }
        }

        public Productos this[int index]
        {
            get
            {
                // An index out of range throws ArgumentOutOfRangeException from the inner list,
                // unlike Remove.
                return (Productos)(List[index]);
            }
            set
            {
                List[index] = value;
            }
        }


    }

    internal class SeriesCollection : System.Collections.CollectionBase
    {        
        public void Add(SerialProduct objSerie)
        {
            List.Add(objSerie);
        }

        public void Remove(int index)
        {
            if (index <= Count - 1 & index >= 0)
            {
                List.RemoveAt(index);
            }
        }


        public SerialProduct this[int indexSerie]
        {
            get
            {
                // As in ProductoCollection, an out-of-range index throws here, while Remove
                // ignores it.
                return (SerialProduct)(List[indexSerie]);
            }
            set
            {
                List[indexSerie] = value;
            }
        }      


    }
}
