/*
 * Declares two serializable data shapes, each pairing an unsigned gold amount with a list of
 * items.
 */
using System;
using System.Collections.Generic;

namespace Chronicles
{
    [Serializable]
    public sealed class VaultData
    {
        /// <summary>
        /// Unsigned, so a gold amount cannot be negative.
        /// </summary>
        public ulong gold;
        public List<ItemData> items = new();
    }

    [Serializable]
    public sealed class TradeOffer
    {
        public ulong gold;
        public List<TradeItem> items = new();
    }
}
