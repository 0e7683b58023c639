/*
 * Declares two int-backed enums of named mode values.
 */
namespace PEAKNatureItems {
    internal enum CopyRollMode : int {
        Vanilla = 0,
        Custom = 1,
        /// <summary>
        /// No member of this enum has the value 2.
        /// </summary>
        EverySpot = 3,
    }

    internal enum CopyVariety : int {
        Same = 0,
        Mix = 1,
        NewItem = 2,
    }
}
