/*
 * Holds devices in a SortedList keyed by uint and ordered by key, starting with a capacity of 50.
 * LastModified is a plain long that the collection stores but never updates itself.
 */
using System.Collections.Generic;

using RG.BioAcceso;

namespace RG.BioAcceso.Devices
{
    public class TADeviceCollection : SortedList<uint, TADevice>
    {
        /// <summary>
        /// 
        /// </summary>
        long last_modified = 0;

        // métodos

        #region Constructores

        public TADeviceCollection()
            :base(50)
        {
            
        }


        #endregion

        /// <summary>
        /// 
        /// </summary>
        public long LastModified { get { return this.last_modified; } set { this.last_modified = value; } }
    }
}
