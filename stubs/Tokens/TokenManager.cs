/*
 * Stand-in for the token layer over the smart-card readers, a device: readers held in memory with
 * software cards in them. Attaching or detaching a reader and inserting or removing a card raise
 * TokensChanged with the PC/SC event arguments a reader monitor gives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using PCSC;
using PCSC.Monitoring;

namespace Tokens
{
    public class TokenManager
    {
        public static TokenManager Instance { get; } = new TokenManager();

        public event EventHandler TokensChanged;

        private readonly ConcurrentDictionary<string, SoftCard> readers = new ConcurrentDictionary<string, SoftCard>();

        private TokenManager()
        {
        }

        /// <summary>
        /// Reader names with the card in each, or null for an empty reader.
        /// </summary>
        public IReadOnlyDictionary<string, SoftCard> Readers => new Dictionary<string, SoftCard>(readers);

        public SoftCard FindCard(string tokenId)
        {
            return readers.Values.FirstOrDefault(card => card != null && card.TokenId == tokenId);
        }

        public void AttachReader(string readerName)
        {
            readers[readerName] = null;
            TokensChanged?.Invoke(this, new DeviceChangeEventArgs(new[] { readerName }, new string[0]));
        }

        public void DetachReader(string readerName)
        {
            if (readers.TryRemove(readerName, out _))
                TokensChanged?.Invoke(this, new DeviceChangeEventArgs(new string[0], new[] { readerName }));
        }

        public void InsertCard(string readerName, SoftCard card)
        {
            if (!readers.ContainsKey(readerName))
                throw new ArgumentException($"No reader {readerName}");

            readers[readerName] = card;
            TokensChanged?.Invoke(this, new CardStatusEventArgs(readerName, card.Atr, SCRState.Present));
        }

        public void RemoveCard(string readerName)
        {
            if (readers.TryGetValue(readerName, out var card) && card != null)
            {
                readers[readerName] = null;
                TokensChanged?.Invoke(this, new CardStatusEventArgs(readerName, card.Atr, SCRState.Empty));
            }
        }
    }
}
