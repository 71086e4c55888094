/*
 * Declares shared types for the KeyManager namespace: a generic enumerable and enumerator pair,
 * enums for key kinds, HASP coding direction, storage back ends, import modes and storage health,
 * and a struct with one HASP key's fields. The code is declarations only and holds no behaviour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZalraNexHASP;

namespace KeyManager
{
	//-------------------------------------------------
    internal interface IEnumerable2<T> : System.Collections.IEnumerable
	{ 
		/// <summary>
		/// Hides IEnumerable.GetEnumerator with a typed version, but an implementing class must
		/// still provide both.
		/// </summary>
		new IEnumerator2<T> GetEnumerator();    
    }    
    //-------------------------------------------------
    internal interface IEnumerator2<T> : IEnumeratorBase, IDisposable
    {
        /// <summary>
        /// Hides the object-typed Current from IEnumeratorBase, so callers get T without a cast.
        /// </summary>
        new T Current{get;}    
    }

    //-------------------------------------------------
    internal interface IEnumeratorBase
    {
		/// <summary>
		/// Repeats the members of System.Collections.IEnumerator without inheriting it, so an
		/// IEnumerator2 cannot be passed where an IEnumerator is expected.
		/// </summary>
		bool MoveNext();
		object Current { get; }
		void Reset();
    }

    //-------------------------------------------------
    public enum EnumKey 
    {
        PELMELIO = 0,
        FACTORY = 1,
        TEMPORARY = 2,
        ADMIN = 3,
        MAINTENANCE = 4,
        USER1 = 5,
        USER2 = 6,
        USER3 = 7,
        PELMELIO_OLD = 255,
    };

    //-------------------------------------------------
    public enum EnumHASPCoding
    {
        ENCODING = 0,
        DECODING = 1,
    };

    //-------------------------------------------------
    internal enum EnumStorage
    {
        SQL,
        SQL_ZALRANEX,
        CSV,
        JSON,
    };

    //-------------------------------------------------
    public enum EnumImport
    {
        Replace,
        Update,
        Merge,
    };

	//-------------------------------------------------
	public enum EnumStorageHealth
	{
		OK,
		ERROR_PASSW,
		ERROR_PGP,
		ERROR,
	}

	//-------------------------------------------------
    public struct HASP_struct
    {
        public string MajitelKlice;                 //jmeno ktere se zada pri vyrobe fyzickeho hasp
        public HASP.HASP_Info.VARIANT_SW VariantaSW; //varianta SW
        public HASP.HASP_Info.VARIANT_SW VariantaSWProPouzitiHesla;
        /// <summary>
        /// Declared EnumKey values are 0 to 7 and 255; casting any other int gives an unnamed enum
        /// value.
        /// </summary>
        public int PoradoveCisloKlice; //kod pro EnumKey
        public bool KlicPelmelioMaster;
		public bool KlicPelmelioServer;
        public uint IDKlice;
    };
}
