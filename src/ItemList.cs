/*
 * Holds a fixed list of prefab name strings for beards and hair styles, plus ear and eye entries,
 * exposed as a public static array. Nothing in this file reads or changes it.
 */
using UnityEngine;
namespace PlayerColors
{
    internal class ItemList
    {
        /// <summary>
        /// As a public static field, the array can be edited or reassigned by any code, and every
        /// reader shares the same instance.
        /// </summary>
        public static string[] items = new string[]{ "BeardDwarf1",  "BeardDwarf2",  "BeardDwarf3",   "BeardDwarf4",   "BeardDwarf5",   "BeardDwarf6", "BeardLongWide", "BeardMostach1",   "BeardMostach2", "BeardMostach3",  "BeardMustago1", "BeardMustago2",   "BeardMustago3", "BeardRoughTied1",   "BeardRoughTied2", "BeardRoughTied3",  "BeardRoughTied4",   "BeardThickMane",  "BeardThickMane2",   "BeardThickMane3", "BeardThickMane4",  "ears_bal", "eyes_bal",  "HairClaireKiara",  "HairDwarfbraid",   "HairDwarflong", "HairDwarfMonk",   "HairDwarfPony", "HairDwarfSide",   "HairElfAltful", "HairElfaltopelo",   "HairElfBackLong", "HairElfclassic",   "HairElfLongdong",   "HairElfSideFlip", "HairElftabalog",   "HairElfTripleKnot", "HairErisSassy",    "HairGrandeLittledica", "HairHighPunk",  "HairHumGeralt",  "HairHumGeraltMessy",  "HairHumTiedKnot1", "HairHumTiedKnot2",   "HairHumTopBald", "HairKendallNightcrawler",   "HairLilaFeralpoodles", "HairLongElegant",   "HairLongPony", "HairMohawkKaisims",   "HairMohawkponyRedearcat", "HairNovaNightcrawler",   "HairOrcBraided", "HairOrcMane",   "HairOrcTail", "HairOrcThick",   "HairOrcThickKnot", "HairOrcTopknotLong",    "HairQicc", "HairWavy","HairZaharaNords"};
    }
}
