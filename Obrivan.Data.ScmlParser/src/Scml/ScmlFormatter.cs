/*
 * Reflows whitespace between SCML text tokens using a table of token-pair rules, loaded once from
 * an embedded CSV resource. The update methods pick a start and an end token, and GetTextTokens
 * walks the token chain between them. For each adjacent pair, the table decides whether a newline
 * with indentation, a single space or nothing goes between the two tokens. Insertions and removals
 * splice the doubly linked token chain in place, so the tokens passed in are edited directly and
 * the walk sees the changes as it goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser.Scml
{
    public class ScmlFormatter : IScmlFormatter
    {
        /// <summary>
        /// Values a CSV cell can name; any cell text other than NLTabs, Nothing or Space becomes
        /// Unsupported, which the formatter treats like Nothing.
        /// </summary>
        protected enum FormatterAction
        {
            NewLineTabs,
            Nothing,
            Space,
            Unsupported
        }

        /// <summary>
        /// Indexed as Actions[previous token type][current token type], with both types cast to
        /// int.
        /// </summary>
        private static readonly FormatterAction[][] Actions;

        static ScmlFormatter()
        {
            // ReSharper disable PossibleNullReferenceException
            Func<string, FormatterAction> stringToState = s =>
                s == "NLTabs" ? FormatterAction.NewLineTabs :
                s == "Nothing" ? FormatterAction.Nothing :
                s == "Space" ? FormatterAction.Space
                    : FormatterAction.Unsupported;

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Obrivan.Data.ScmlParser.Scml.Scml.csv").AssertNotNull())
            using (var sr = new StreamReader(stream))
            {
                // Both line ending styles are accepted, so the CSV reads the same on every platform.
                string[] split = sr.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                // The first CSV line lists the column token types after a leading label cell;
                // spaces are stripped before Enum.Parse, so headers may be written with spaces
                // between words.
                var header = split[0].Split(';').Skip(1).Select(s => (ScmlTextTokenType)Enum.Parse(typeof(ScmlTextTokenType), s.Replace(" ", ""))).ToArray();

                // Each later line becomes one row, with its cells sorted by the enum value of
                // their column header, so cell j lines up with token type j whatever the column
                // order in the CSV. Rows stay in file order, so a row index matches its token type
                // only when the lines are listed in enum order.
                Actions = split.Skip(1).Select(line => new { line, tokens = line.Split(';') }).Select(a => new
                {
                    tokenState =
                        (ScmlTextTokenType)Enum.Parse(typeof(ScmlTextTokenType), a.tokens.First().Replace(" ", "")),
                    actionState = a.tokens
                        .Skip(1)
                        .Select((s, i) => new { ActionState = stringToState(s), Header = header[i] })
                        .OrderBy(o => o.Header)
                        .Select(o => o.ActionState)
                        .ToArray()
                }).ToArray().Select(a => a.actionState.ToArray()).ToArray();
            }
        }

        /// <summary>
        /// Formats the tokens from startToken to endToken; with removeSpaces, existing whitespace
        /// is dropped and put back only where the table calls for it.
        /// </summary>
        public void UpdateFormat(IScmlToken startToken, IScmlToken endToken, bool recursive, bool removeSpaces = false)
        {
            startToken.AssertParameterNotNull("startToken");

            // Walks back over a run of whitespace, so removal starts from the token before it; the
            // walk stops at the first token of the chain.
            if (startToken.TokenType == ScmlTextTokenType.WhiteSpace && removeSpaces)
            {
                for (; startToken.PreviousScmlToken != null && startToken.TokenType == ScmlTextTokenType.WhiteSpace; startToken = startToken.PreviousScmlToken)
                {
                }
            }

            ScmlTextToken previousToken = null;
            ScmlTextToken secondToLast = null;
            foreach (var current in GetTextTokens(startToken, endToken, recursive))
            {
                // A null from GetTextTokens marks a skipped object interior, so no action is
                // applied across it.
                if (previousToken != null && current != null)
                {
                    switch (Actions[(int)previousToken.TokenType][(int)current.TokenType])
                    {
                        case FormatterAction.NewLineTabs:
                            InsertNewLineAndTabs(previousToken, current);
                            break;
                        case FormatterAction.Space:
                            InsertWhiteSpace(previousToken);
                            break;
                    }
                }

                if (removeSpaces)
                {
                    if (previousToken != null && previousToken.TokenType == ScmlTextTokenType.WhiteSpace)
                    {
                        // Example: for tokens A, whitespace, B, the whitespace is kept when
                        // Actions[A][B] is Space or NewLineTabs, because it already gives the
                        // separation the pair needs; it is removed when the pair maps to Nothing.
                        var needRemove = true;

                        if (secondToLast != null && current != null)
                        {
                            var action = Actions[(int)secondToLast.TokenType][(int)current.TokenType];

                            if (action == FormatterAction.NewLineTabs || action == FormatterAction.Space)
                            {
                                needRemove = false;
                            }
                        }

                        if (needRemove)
                        {
                            Remove(previousToken);
                        }
                    }
                }

                secondToLast = previousToken;
                previousToken = current;
            }
        }

        /// <summary>
        /// Descends through nested objects to their head or tail text token; a null token passes
        /// through as null.
        /// </summary>
        private static ScmlTextToken GetTextToken(IScmlToken token, bool head)
        {
            while (token is ScmlObject)
            {
                var obj = (ScmlObject)token;
                token = head ? obj.HeadTextToken : obj.TailTextToken;
            }
            return (ScmlTextToken)token;
        }

        public void UpdateElementFormat(ScmlElement element, bool recursive, bool removeSpaces = false)
        {
            element = element.AssertParameterNotNull("element");

            // For the first element, with no previous token, formatting starts from its own first
            // text token.
            // For the last child, with no next token, formatting ends at the element's own tail.
            IScmlToken endToken = element.NextScmlToken != null
                ? GetTextToken(element.NextScmlToken, true)
                : !recursive && element.PreviousScmlToken != null ? (IScmlToken)element : GetTextToken(element, false);

            // Formatting starts at the tail text of the preceding sibling, so the spacing before
            // the element is recomputed as well.
            UpdateFormat(GetTextToken(element.PreviousScmlToken ?? element.TextTokens.FirstOrDefault(), false),
                endToken, recursive, removeSpaces);
        }

        /// <summary>
        /// Covers the attribute plus the text tokens just before and after it, so its surrounding
        /// spacing is recomputed.
        /// </summary>
        public void UpdateAttributeFormat(ScmlAttribute attribute)
        {
            attribute = attribute.AssertParameterNotNull("attribute");

            UpdateFormat(GetTextToken(attribute.PreviousScmlToken, false), GetTextToken(attribute.NextScmlToken, true), true);
        }

        /// <summary>
        /// With no end token, the walk stops after headToken's next sibling; in non-recursive mode
        /// it also stops at the end of the owner's chain.
        /// </summary>
        public IEnumerable<ScmlTextToken> GetTextTokens(IScmlToken headToken, IScmlToken endToken, bool recursive)
        {
            var iterator = headToken;
            endToken = endToken ?? headToken.NextScmlToken;
            bool done = false;

            while (!done)
            {
                // done is set before the token is handled, so endToken itself is still yielded.
                done = iterator == endToken;

                if (iterator is ScmlObject)
                {
                    var obj = iterator as ScmlObject;

                    if (recursive)
                    {
                        iterator = obj.HeadTextToken;
                    }
                    else
                    {
                        // Non-recursive mode yields only an object's outer text tokens, with a
                        // null between them standing in for the skipped contents.
                        yield return (ScmlTextToken)obj.HeadTextToken;
                        yield return null;
                        yield return (ScmlTextToken)obj.TailTextToken;

                        iterator = iterator.NextScmlToken;
                    }
                }
                else
                {
                    yield return (ScmlTextToken)iterator;

                    if (iterator.NextScmlToken == null)
                    {
                        if (endToken == null && !recursive)
                            break;

                        // At the end of a chain, the walk climbs owners until one has a next
                        // sibling and continues there; reaching the document ends the walk.
                        ScmlObject parentElement = iterator.Owner;
                        for (; !(parentElement is ScmlDocument) && parentElement.NextScmlToken == null;
                            parentElement = parentElement.ParentElement)
                        {
                        }

                        if (parentElement is ScmlDocument)
                            break;

                        iterator = parentElement.NextScmlToken;
                    }
                    else
                    {
                        iterator = iterator.NextScmlToken;
                    }
                }
            }
        }

        /// <summary>
        /// When the next token lies in a sibling object or in the parent of the current owner, the
        /// whitespace goes after the current owner object rather than inside it.
        /// </summary>
        private static IScmlToken GetInsertLocation(IScmlToken token, IScmlToken nextToken)
        {
            if (token.Owner != nextToken.Owner)
            {
                if (token.Owner.ParentElement == nextToken.Owner.ParentElement) return token.Owner;

                if (token.Owner.ParentElement == nextToken.Owner) return token.Owner;
            }

            return token;
        }

        /// <summary>
        /// Example: if nextToken's owner sits directly under the document, GetDepth is 0 and only a
        /// newline is inserted; one level deeper gives a newline and one tab.
        /// </summary>
        public void InsertNewLineAndTabs(IScmlToken token, IScmlToken nextToken)
        {
            nextToken = nextToken.AssertParameterNotNull("nextToken");

            token = GetInsertLocation(token, nextToken);

            // Both tokens are inserted directly after token, so the tabs go in first and the
            // newline then lands ahead of them.
            InsertAfter(token, new ScmlTextToken(ScmlTextTokenType.WhiteSpace, new string('\t', Math.Max(0, GetDepth(nextToken.Owner)))));
            InsertAfter(token, new ScmlTextToken(ScmlTextTokenType.WhiteSpace, Environment.NewLine));
        }

        protected void InsertAfter(IScmlToken token, IScmlToken newToken)
        {
            token = token.AssertParameterNotNull("token");
            newToken = newToken.AssertParameterNotNull("newToken");

            // Splices newToken into the doubly linked chain; the old next token's back link is
            // repointed only when that token exists, so appending at the end of a chain works.
            newToken.NextScmlToken = token.NextScmlToken;
            newToken.PreviousScmlToken = token;
            newToken.Owner = token.Owner;

            if (token.NextScmlToken != null)
                token.NextScmlToken.PreviousScmlToken = newToken;

            token.NextScmlToken = newToken;
        }

        /// <summary>
        /// Removal is delegated to the token's owner object.
        /// </summary>
        protected void Remove(IScmlToken token)
        {
            token = token.AssertParameterNotNull("token");
            token.Owner.RemoveTextToken(token);
        }

        public void InsertWhiteSpace(IScmlToken token)
        {
            InsertAfter(token, new ScmlTextToken(ScmlTextTokenType.WhiteSpace, " "));
        }

        /// <summary>
        /// Counts ancestors up to the document: the document itself gives -1 and a top-level
        /// element gives 0; InsertNewLineAndTabs clamps the -1 case with Math.Max.
        /// </summary>
        public int GetDepth(ScmlObject obj)
        {
            var depth = -1;

            while (!(obj is ScmlDocument))
            {
                depth++;

                obj = obj.ParentElement;
            }

            return depth;
        }
    }
}
