/*
 * Picks the one candidate face or edge whose geometry signature best matches a target.
 * FindUniqueBestMatch asks TryScore about each candidate. TryScore rejects a candidate with a
 * different kind, geometry kind or value count, or with any value outside its tolerance; otherwise
 * it sums each value's difference as a fraction of that value's tolerance. The lowest sum wins,
 * but only if no other candidate scores within the tie tolerance of it, so an ambiguous match
 * gives -1 instead of a guess.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Pairs a signature with the caller's own index. FindUniqueBestMatch returns that Index, not
    /// the candidate's position in the list.
    /// </summary>
    internal sealed class SolidWorksGeometryCandidate
    {
        public SolidWorksGeometryCandidate(int index, SolidWorksGeometrySignature signature)
        {
            Index = index;
            Signature = signature;
        }

        public int Index { get; private set; }

        public SolidWorksGeometrySignature Signature { get; private set; }
    }

    internal static class SolidWorksGeometryMatcher
    {
        /// <summary>
        /// Each value's tolerance is the larger of 0.001 absolute and 0.00001 times the target
        /// value, so the relative part takes over for targets above 100: a target of 250 allows
        /// 0.0025.
        /// </summary>
        private const double AbsoluteTolerance = 0.001;
        private const double RelativeTolerance = 0.00001;
        /// <summary>
        /// Scores closer than this to the current best count as a tie.
        /// </summary>
        private const double TieTolerance = 0.000000001;

        /// <summary>
        /// Returns -1 when target or list is null, when no candidate matches, or when two or more
        /// candidates share the best score. Null candidates and those TryScore rejects are skipped.
        /// A clearly lower score resets the tie count to one, so an earlier tie that is later
        /// beaten no longer blocks the result.
        /// </summary>
        public static int FindUniqueBestMatch(SolidWorksGeometrySignature target, IList<SolidWorksGeometryCandidate> candidates)
        {
            if (target == null || candidates == null)
            {
                return -1;
            }

            var bestIndex = -1;
            var bestScore = double.MaxValue;
            var tieCount = 0;
            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                if (candidate == null)
                {
                    continue;
                }

                double score;
                if (!TryScore(target, candidate.Signature, out score))
                {
                    continue;
                }

                if (score + TieTolerance < bestScore)
                {
                    bestScore = score;
                    bestIndex = candidate.Index;
                    tieCount = 1;
                }
                else if (Math.Abs(score - bestScore) <= TieTolerance)
                {
                    tieCount++;
                }
            }

            return tieCount == 1 ? bestIndex : -1;
        }

        private static bool TryScore(SolidWorksGeometrySignature target, SolidWorksGeometrySignature candidate, out double score)
        {
            score = 0;
            if (candidate == null ||
                !string.Equals(target.Kind, candidate.Kind, StringComparison.Ordinal) ||
                !string.Equals(target.GeometryKind, candidate.GeometryKind, StringComparison.Ordinal))
            {
                return false;
            }

            var targetValues = target.Values;
            var candidateValues = candidate.Values;
            if (targetValues.Length != candidateValues.Length)
            {
                return false;
            }

            for (var i = 0; i < targetValues.Length; i++)
            {
                // Example: a target of 250 gives a tolerance of 0.0025. A candidate value of
                // 250.001 adds 0.4 to the score, while 250.003 rejects the whole candidate. Every
                // value must pass, and an identical value adds 0.
                var tolerance = Math.Max(AbsoluteTolerance, Math.Abs(targetValues[i]) * RelativeTolerance);
                var delta = Math.Abs(candidateValues[i] - targetValues[i]);
                if (delta > tolerance)
                {
                    return false;
                }

                score += delta / tolerance;
            }

            return true;
        }
    }
}
