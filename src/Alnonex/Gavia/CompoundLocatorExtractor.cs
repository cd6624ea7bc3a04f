/*
 * Groups subfield candidates into clusters in one of two ways: by matching a defined field
 * sequence in order, or by picking one candidate per mandatory and optional field name. Each
 * constructor does the whole extraction at once and leaves the clusters in Result, so an instance
 * is used only once. The sequence path walks the input list by recursion and builds the current
 * cluster in the shared _currMatch. The name path works on a copy of the input and removes each
 * used candidate, so later rounds pick other candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnonex.Gavia
{
    internal class CompoundLocatorExtractor
    {
        private List<CompoundLocator.SubfieldCandidate> _inCandidates;
        private List<CompoundLocator.SubfieldCandidateCluster> _outCandidates;
        private CompoundLocatorSequence _definedSequence;
        /// <summary>
        /// This is the candidate list being filled. A finished cluster keeps a reference to this
        /// list, so a new list must be created before filling starts again.
        /// </summary>
        private List<CompoundLocator.SubfieldCandidate> _currMatch;

        public CompoundLocatorExtractor(List<CompoundLocator.SubfieldCandidate> inCandidates, CompoundLocatorSequence definedSequence)
        {
            if (inCandidates == null || inCandidates.Count == 0)
            {
                throw new ArgumentNullException("inCandidates");
            }
            if (definedSequence == null || definedSequence.Fields.Count == 0)
            {
                throw new ArgumentNullException("sequence");
            }

            _inCandidates = inCandidates;
            _definedSequence = definedSequence;
            _outCandidates = new List<CompoundLocator.SubfieldCandidateCluster>();
            _currMatch = new List<CompoundLocator.SubfieldCandidate>(definedSequence.Fields.Count);

            // Only starting positions that leave at least as many candidates as there are fields
            // are tried. With 5 candidates and 2 fields, starts 0 to 3 are tried. The list is
            // replaced only when it holds items, either from a finished cluster or from a failed
            // partial match.
            for (int i = 0; i <= _inCandidates.Count - definedSequence.Fields.Count; i++)
            {
                if (_currMatch.Count > 0)
                    _currMatch = new List<CompoundLocator.SubfieldCandidate>();
                recurse(i, 0);
            }
        }

        /// <summary>
        /// Matches field fieldPos of the sequence against candidate currPos, moving forward one
        /// candidate at a time. A candidate with a matching name is added, and both positions
        /// advance. A full match records a cluster with the sequence's training count and bumps the
        /// sequence's usage. A non-matching candidate is skipped only if it overlaps another;
        /// otherwise the attempt ends, and its partial items stay in _currMatch. Example: fields
        /// A,B and candidates A, X (overlapping), B give the cluster A,B.
        /// </summary>
        private void recurse(int currPos, int fieldPos)
        {
            if (currPos >= _inCandidates.Count)
                return;

            if (_inCandidates[currPos].FieldName == _definedSequence.Fields[fieldPos].Name)
            {
                _currMatch.Add(_inCandidates[currPos]);
                if (_currMatch.Count == _definedSequence.Fields.Count)
                {
                    _outCandidates.Add(new CompoundLocator.SubfieldCandidateCluster() { Candidates = _currMatch, TrainingReferenceCount = _definedSequence.TrainingReferenceCount });
                    _definedSequence.IncrementUsage();
                    return;
                }
                recurse(currPos + 1, fieldPos + 1);
                return;
            }
            if (_inCandidates[currPos].IsOverlapping)
                recurse(currPos + 1, fieldPos);
            return;
        }

        /// <summary>
        /// Runs at most three rounds. Each round takes the first candidate found for every
        /// mandatory name, then the first for every optional name not already taken. The rounds
        /// stop when any mandatory name has no candidate. Clusters made here carry no training
        /// reference count.
        /// </summary>
        public CompoundLocatorExtractor(List<CompoundLocator.SubfieldCandidate> inCandidates, HashSet<string> mandatoryFieldNames, HashSet<string> optionalFieldNames)
        {
            if (inCandidates == null || inCandidates.Count == 0)
            {
                throw new ArgumentNullException("inCandidates");
            }
            if (mandatoryFieldNames == null)
            {
                throw new ArgumentNullException("mandatoryFieldNames");
            }
            if (optionalFieldNames == null)
            {
                throw new ArgumentNullException("optionalFieldNames");
            }

            _outCandidates = new List<CompoundLocator.SubfieldCandidateCluster>();
            // Copying lets the rounds remove used candidates without changing the caller's list.
            _inCandidates = new List<CompoundLocator.SubfieldCandidate>(inCandidates);
            for (int k = 0; k < 3; k++)
            {
                // With fewer candidates than mandatory names, a full set cannot exist.
                if (_inCandidates.Count < mandatoryFieldNames.Count)
                {
                    break;
                }

                Dictionary<string, CompoundLocator.SubfieldCandidate> selectedByName = new Dictionary<string, CompoundLocator.SubfieldCandidate>();
                foreach (CompoundLocator.SubfieldCandidate mandatoryCandidate in _inCandidates)
                {
                    if (mandatoryFieldNames.Contains(mandatoryCandidate.FieldName) && !selectedByName.ContainsKey(mandatoryCandidate.FieldName))
                    {
                        selectedByName.Add(mandatoryCandidate.FieldName, mandatoryCandidate);
                    }
                }
                // Only mandatory names are in the dictionary at this point, so its count equals
                // the number of distinct mandatory names found.
                bool hasAllMandatory = selectedByName.Count >= mandatoryFieldNames.Count;
                foreach (CompoundLocator.SubfieldCandidate optionalCandidate in _inCandidates)
                {
                    if (optionalFieldNames.Contains(optionalCandidate.FieldName) && !selectedByName.ContainsKey(optionalCandidate.FieldName))
                    {
                        selectedByName.Add(optionalCandidate.FieldName, optionalCandidate);
                    }
                }
                // The check comes after the optional pass, so the optional picks of a failing
                // round are simply discarded.
                if (!hasAllMandatory)
                {
                    break;
                }
                this._currMatch = Enumerable.ToList<CompoundLocator.SubfieldCandidate>(selectedByName.Values);
                this._outCandidates.Add(new CompoundLocator.SubfieldCandidateCluster
                {
                    Candidates = this._currMatch
                });
                // Removing the chosen candidates means the next round can only pick candidates not
                // used in an earlier cluster.
                this._inCandidates.RemoveAll((CompoundLocator.SubfieldCandidate c) => this._currMatch.Contains(c));
            }
        }

        public List<CompoundLocator.SubfieldCandidateCluster> Result
        {
            get { return _outCandidates; }
        }
    }
}
