/*
 * Declares storage for Card records, fetched one at a time by a cplc string and saved singly or in
 * batches.
 */
using System.Collections.Generic;
using DravaVex.Repositories.Models;

namespace DravaVex.Repositories
{
    public interface ICardRepository
    {
        Card Get(string cplc);
        void Save(Card card);
        void Save(IEnumerable<Card> cards);
    }
}
