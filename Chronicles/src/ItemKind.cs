/*
 * Defines item kinds as an enum whose implicit integer values follow declaration order, from
 * Potion at 0 to DoorToTomorrow at 19.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Unity.Netcode;

namespace Chronicles
{
    public enum ItemKind
    {
        Potion,
        Antidote,
        Clarity,
        Phoenix,
        Material,
        Accessory,
        MysticShard,
        ReturnScroll,
        Awakening,
        RareCandy,
        SpeedScroll,
        PremiumSpeedScroll,
        Venusaurite,
        CharizarditeX,
        CharizarditeY,
        Blastoisinite,
        Gardevoirite,
        Banettite,
        Beedrillite,
        /// <summary>
        /// Adding kinds after this one leaves earlier values unchanged.
        /// </summary>
        DoorToTomorrow
    }
}
