/*
 * Tracks the latest in-document find task and chooses which of its ranges next or previous
 * navigation lands on. FindMatch scans ranges in index order against the caret, stores the chosen
 * index on the task as a starting hint, and uses SelectedIndex to notice when navigation has come
 * round to its first pick. Selection changes mark the session outdated, which forgets that first
 * pick.
 */
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Coordinates;

partial class DocumentSearchModel
{
    class SearchSession
    {
        int searchVersion;
        DocumentFindTask currentResult;

        public int SearchVersion { get => searchVersion; private set => searchVersion = value; }
        public DocumentFindTask CurrentResult { get => currentResult; private set => currentResult = value; }

        public void SetSearch(DocumentFindTask value)
        {
            CurrentResult = value;
            SearchVersion++;
        }

        public bool HasResults => CurrentResult?.Results.IsNullOrEmpty() == false;
        bool isOutdated;

        /// <summary>
        /// If there are no matches, return an invalid range.
        /// </summary>
        public NavigationResult FindMatch(bool backward, SourceCoordinates curr, SourceRange sel)
        {
            int i = -1;
            bool wrapped = false, looped = false;
            #region scan from the caret for the first range after the caret or start from the beginning

            var getMatch = CurrentResult;
            var matches = getMatch?.Results;
            if (matches.IsNullOrEmpty())
                return NavigationResult.Invalid;

            // Stays set until FindNext calls SetUpToDate(true) after a successful move.
            if (isOutdated)
            {
                getMatch.SelectedIndex = null;
            }

            if (backward)
            {
                // Starts at LastIndex when its match begins at or after the caret, else at the
                // end. With starts 5, 20 and 40 and the caret at 20, the scan picks 5; a caret at
                // 3 wraps to 40.
                var i2 = matches.Length - 1;
                if (getMatch.LastIndex >= 0 && getMatch.LastIndex < matches.Length && matches[getMatch.LastIndex].InclusiveStart >= curr)
                    i2 = (getMatch.LastIndex);

                for (; i2 >= 0; i2--)
                    if (matches[i2].InclusiveStart < curr)
                    {
                        i = i2;
                        break;
                    }

                if (i == -1)
                {
                    i = matches.Length - 1;
                    wrapped = true;
                }
            }
            else
            {
                // Starts at LastIndex when its match begins at or before the caret. With the caret
                // at 20 it picks 40; a caret at 45 wraps to 5.
                var i2 = 0;
                if (getMatch.LastIndex >= 0 && getMatch.LastIndex < matches.Length && matches[getMatch.LastIndex].InclusiveStart <= curr)
                    i2 = getMatch.LastIndex;

                for (; i2 < matches.Length; i2++)
                    if (matches[i2].InclusiveStart > curr)
                    {
                        i = i2;

                        break;
                    }

                if (i == -1)
                {
                    i = 0;
                    wrapped = true;
                }
            }
            getMatch.LastIndex = i;
            // The first pick after a reset is remembered. Landing on it again reports Looped and
            // clears it, so with three matches, picks 0, 1, 2, 0 loop on the fourth step.
            if (!getMatch.SelectedIndex.HasValue)
            {
                getMatch.SelectedIndex = i;
            }
            else if (getMatch.SelectedIndex == i)
            {
                getMatch.SelectedIndex = null;
                looped = true;
            }
            #endregion
            return new NavigationResult { Match = matches[i], Wrapped = wrapped, Looped = looped };
        }

        public void SetUpToDate(bool init)
        {
            if (init)
                isOutdated = false;
            else isOutdated = true;
        }

        public struct NavigationResult
        {
            public SourceRange Match;
            public bool Wrapped;
            public bool Looped;

            /// <summary>
            /// An empty range counts as not found.
            /// </summary>
            public bool Found => Match.IsValid && !Match.IsEmpty;

            public static NavigationResult Invalid => new NavigationResult { Match = SourceRange.Invalid };
        }
    }
}
