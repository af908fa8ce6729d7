using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Aldator.Client.QuerySupport.Compiler
{
    // This component manages assigning hashtable indexes to the matching
    // object members based on the hash priorities of those members.
    class HashIndexCandidatesList
    {
        class CandidateComparer : IComparer<HashIndexCandidate>
        {
            public int Compare(HashIndexCandidate x, HashIndexCandidate y)
            {
                if (x.Type == y.Type)
                {
                    // Compare by priority.
                    int priorityComparison = (int) y.HashPriority - (int) x.HashPriority;
                    if (priorityComparison == 0)
                    {
                        // Same priority -- compare by slot index.
                        return x.SlotIndex - y.SlotIndex;
                    }
                    else
                    {
                        return priorityComparison;
                    }
                }
                else
                {
                    // Compare by slot index
                    return x.SlotIndex - y.SlotIndex;
                }
            }
        }

        private List<HashIndexCandidate> _hashCandidatesList = new List<HashIndexCandidate>();
        private CandidateComparer candidateComparer = new CandidateComparer();

        public HashIndexPriority Add(MemberInfo memberInfo, int slotIndex)
        {
            HashIndexCandidate candidate = new HashIndexCandidate(memberInfo, slotIndex);

            // Members without a hash priority are not candidates.
            if (candidate.HashPriority == HashIndexPriority.None)
            {
                return HashIndexPriority.None;
            }

            // Insert into the list, sorted by priority, then property number.
            int r = _hashCandidatesList.BinarySearch(candidate, candidateComparer);
            int i = r;
            if (r < 0)
            {
                i = ~r;
            }
            _hashCandidatesList.Insert(i, candidate);

            return candidate.HashPriority;
        }

        public int[] GetHashedIndexes(int countToTake)
        {
            return _hashCandidatesList.Select(c => c.SlotIndex).Take(countToTake).ToArray();
        }
    }
}
