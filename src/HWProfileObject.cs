/*
 * Holds one hardware profile's effect settings as a list of entries keyed by control ID. Each
 * entry keeps the raw parameter detail plus a string rendering computed once, when the entry is
 * added. AddHWProfileEffect turns the parameter's first four bytes into integer or float text
 * according to ParamType. GetHWProfileEffectValueAsString looks that text up by control ID.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Meltazo
{
    //----------------------------------------------------------------------
    public struct HWProfileEffectItem
    {
        public MeltazoControlID MalCtrlID;
        public stEffectsParamDetail ParamDetail;
        /// <summary>
        /// Filled at add time by ConvertParamDetailToString and not recomputed afterwards.
        /// </summary>
        public string ParamDetailString;
    }
    //----------------------------------------------------------------------
    public class HWProfileObject
    {
        //------------------------------------------------------------------
        public List<HWProfileEffectItem> EffectItemList;
        //------------------------------------------------------------------
        public UInt32 ProfileIndex = 0;
        public UInt32 MainIndex = 0;
        public UInt32 SubIndex = 0;
        /// <summary>
        /// Defaults describe a new profile as an uninitialized factory default that is neither
        /// customizable nor auto-saved.
        /// </summary>
        public bool IsFactoryDefault = true;
        public bool IsCustomizable = false;
        public bool IsAutoSave = false;
        public int AvatarID = 0;
        public bool HasInitialized = false;
        //------------------------------------------------------------------
        public HWProfileObject()
        {
            // The list starts empty, so lookups return false until effects are added.
            EffectItemList = new List<HWProfileEffectItem>();
        }
        //------------------------------------------------------------------
        public void AddHWProfileEffect(MeltazoControlID AID, stEffectsParamDetail AParamDetail)
        {
            HWProfileEffectItem ParamEffectStruct;
            ParamEffectStruct.MalCtrlID = AID;
            ParamEffectStruct.ParamDetail = AParamDetail;
            ParamEffectStruct.ParamDetailString = ConvertParamDetailToString(AParamDetail);
            // Duplicates are not checked. A second entry for the same ID is stored but never
            // returned, because the lookup stops at the first match.
            EffectItemList.Add(ParamEffectStruct);
        }
        //------------------------------------------------------------------
        public bool GetHWProfileEffectValueAsString(MeltazoControlID AID, ref string AEffectString)
        {
            // Linear search from the front. On a miss, AEffectString is left unchanged and false
            // is returned.
            for (int i = 0; i < EffectItemList.Count; i++)
            {
                HWProfileEffectItem item = EffectItemList[i];
                if (item.MalCtrlID == AID)
                {
                    AEffectString = item.ParamDetailString;
                    return true;
                }
            }

            return false;
        }
        //------------------------------------------------------------------
        private string ConvertParamDetailToString(stEffectsParamDetail AParamDetail)
        {
            // ParamType 1 and 2 render as integers, and 0 renders as a float in invariant culture,
            // so the decimal separator is a dot, e.g. "0.5". Any other type yields "0".
            switch (AParamDetail.ParamType)
            {
                case 1:
                    return ConvertBytesToInt(AParamDetail.ParamValue).ToString();
                case 2:
                    return ConvertBytesToInt(AParamDetail.ParamValue).ToString();
                case 0:
                    return ConvertBytesToFloat(AParamDetail.ParamValue).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return "0";
        }
        //------------------------------------------------------------------
        private float ConvertBytesToFloat(byte[] AByteArray)
        {
            // Copies bytes 0 to 3 into UnionBytesEffect and returns its EffectFloat. Arrays
            // shorter than four bytes throw IndexOutOfRangeException.
            UnionBytesEffect ConvertUnion;

            ConvertUnion = new UnionBytesEffect();
            ConvertUnion.EffectByte1 = AByteArray[0];
            ConvertUnion.EffectByte2 = AByteArray[1];
            ConvertUnion.EffectByte3 = AByteArray[2];
            ConvertUnion.EffectByte4 = AByteArray[3];

            return ConvertUnion.EffectFloat;
        }
        //------------------------------------------------------------------
        private int ConvertBytesToInt(byte[] AByteArray)
        {
            // Same four-byte copy as ConvertBytesToFloat, read back through EffectInt.
            UnionBytesEffect ConvertUnion;

            ConvertUnion = new UnionBytesEffect();
            ConvertUnion.EffectByte1 = AByteArray[0];
            ConvertUnion.EffectByte2 = AByteArray[1];
            ConvertUnion.EffectByte3 = AByteArray[2];
            ConvertUnion.EffectByte4 = AByteArray[3];

            return ConvertUnion.EffectInt;
        }
        //------------------------------------------------------------------
    }
    //----------------------------------------------------------------------
}
