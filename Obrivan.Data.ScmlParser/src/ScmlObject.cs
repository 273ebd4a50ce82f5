using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// Represents an Scml object.
    /// </summary>
    public abstract class ScmlObject : IScmlToken
    {
        // PROTECTED

        /// <summary>
        /// Ensures the correct text formating for the scml object.
        /// </summary>
        /// <param name="startToken">The first modified token</param>
        /// <param name="endToken">The last modified token</param>
        /// <param name="inDepth">Indicates whether to process in depth (include all childs)</param>
        /// <param name="removeWhiteSpaces">indicates whether to remove white spaces from the start and end token objects.</param>
        protected abstract void EnsureTextFormatting(IScmlToken startToken, IScmlToken endToken, bool inDepth, bool removeWhiteSpaces);

        // PUBLIC

        /// <summary>
        /// Gets and sets the parent element of the scml object. null indicates a root element.
        /// </summary>
        public ScmlElement ParentElement { get; set; }

        /// <summary>
        /// Gets all the text tokens found for this object.
        /// </summary>
        public IEnumerable<IScmlToken> TextTokens
        {
            get
            {
                // Walks only this object's own chain; a child object appears once as a single
                // token and is not descended into.
                for (IScmlToken token = HeadTextToken; token != null; token = token.NextScmlToken)
                {
                    yield return token;
                }

                yield break;
            }
        }

        /// <summary>
        /// Gets all the text tokens for this object and all its children.
        /// </summary>
        public IEnumerable<ScmlTextToken> AllTextTokens
        {
            get
            {
                // Child objects sit in the chain as tokens themselves, so any token that is not a
                // text token is taken to be an ScmlObject and flattened recursively, giving
                // document order.
                for (IScmlToken token = HeadTextToken; token != null; token = token.NextScmlToken)
                {
                    if (token is ScmlTextToken)
                    {
                        yield return (ScmlTextToken)token;
                    }
                    else
                    {
                        foreach (ScmlTextToken childToken in ((ScmlObject)token).AllTextTokens)
                        {
                            yield return childToken;
                        }
                    }
                }

                yield break;
            }
        }

        /// <summary>
        /// Writes the XML of the scml object to the scpecified text writer.
        /// </summary>
        public void ToXMLString(TextWriter writer)
        {
            // Child objects write themselves through the same method, so the whole subtree is
            // emitted in chain order with its original formatting.
            foreach (IScmlToken token in TextTokens)
            {
                token.ToXMLString(writer);
            }
        }

        /// <summary>
        /// Gets XML string for the current ScmlObject.
        /// </summary>
        public string XmlString
        {
            get
            {
                return ToString();
            }
        }

        //OVERRIDE TO STRING

        /// <summary>
        /// Returns the XML text of the scml object.
        /// </summary>
        public override string ToString()
        {
            using (StringWriter writer = new StringWriter())
            {
                ToXMLString(writer);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Adds a new text token of the specified type and text.
        /// </summary>
        /// <param name="type">The type of the token</param>
        /// <param name="tokenText">The text of the token</param>
        /// <returns>The added token.</returns>
        public IScmlToken AddTextToken(ScmlTextTokenType type, string tokenText)
        {
            IScmlToken token = new ScmlTextToken(type, tokenText);
            AddTextToken(token);
            return token;
        }

        /// <summary>
        /// This method, for internal use only, sets the value of the NextObject property.
        /// </summary>
        protected internal ScmlObject NextObject { get; set; }

        /// <summary>
        /// This method, for internal use only, sets the value of the PreviousObject property.
        /// </summary>
        protected internal ScmlObject PreviousObject { get; set; }

        /// <summary>
        /// This method, for internal use only, sets the value of the OwnerCollection property.
        /// </summary>
        protected internal object OwnerCollection { get; set; }

        /// <summary>
        /// This method, for internal use only, sets the value of the TailTextToken property.
        /// </summary>
        protected internal IScmlToken TailTextToken { get; set; }

        /// <summary>
        /// This method, for internal use only, sets the value of the HeadTextToken property.
        /// </summary>
        protected internal IScmlToken HeadTextToken { get; set; }

        /// <summary>
        /// Adds the specified text token.
        /// </summary>
        /// <param name="token">The text token to add</param>
        /// <exception cref="ArgumentNullException"><paramref name="token" /> is a null reference (Nothing in Visual Basic).</exception>
        public void AddTextToken(IScmlToken token)
        {
            token.AssertParameterNotNull("token");
            token.Owner = this;
            
            // An empty chain is marked by a null tail; head and tail are then set to the same
            // single token.
            if (TailTextToken == null)
            {
                //this is the first text token being added
                token.NextScmlToken = null;
                token.PreviousScmlToken = null;
                TailTextToken = HeadTextToken = token;
            }
            else
            {
                // The token is always detached from any previous successor so the new tail ends
                // the chain.
                token.NextScmlToken = null;
                TailTextToken.NextScmlToken = token;
                token.PreviousScmlToken = TailTextToken;
                TailTextToken = token;  
            }
        }

        /// <summary>
        /// Unlinks the token but leaves its own Previous and Next links in place, so callers can
        /// still read its old neighbours afterwards.
        /// </summary>
        internal void RemoveTextToken(IScmlToken token)
        {
            // Head and tail are moved before the neighbours are relinked; removing the only token
            // leaves both null.
            if (HeadTextToken == token)
                HeadTextToken = HeadTextToken.NextScmlToken;

            if (TailTextToken == token)
                TailTextToken = TailTextToken.PreviousScmlToken;

            if (token.PreviousScmlToken != null)
                token.PreviousScmlToken.NextScmlToken = token.NextScmlToken;

            if (token.NextScmlToken != null)
                token.NextScmlToken.PreviousScmlToken = token.PreviousScmlToken;
        }

        /// <summary>
        /// Removes the text token associated with the specified <see cref="ScmlObject" />
        /// </summary>
        /// <param name="obj">The object of the token to remove</param>
        /// <exception cref="ArgumentNullException"><paramref name="obj" /> is a null reference.</exception>
        public void RemoveTextTokenByElement(ScmlObject obj)
        {
            // The object is its own token in the parent's chain, so it is looked up by reference
            // rather than through a wrapper.
            IScmlToken token = obj;
            token = token.AssertParameterNotNull("token");

            // Objects owned by another parent are ignored, so a stray call leaves this chain
            // untouched.
            if (token.Owner == (IScmlToken)this)
            {
                RemoveTextToken(token);
                // Relies on the removed token still pointing at its former neighbours, which mark
                // the span to reformat.
                EnsureTextFormatting(token.PreviousScmlToken, token.NextScmlToken, false, true);
            }
        }

        private IScmlToken GetTokenOfType(ScmlTextTokenType type, IScmlToken startLocation = null)
        {
            // A null start location means a search from the head; the first match wins.
            for (IScmlToken token = startLocation ?? HeadTextToken; token != null; token = token.NextScmlToken)
            {
                if (token.TokenType == type)
                    return token;
            }

            return null;
        }

        private IScmlToken GetTokenByObject(ScmlObject previousObj)
        {
            if (previousObj == null)
                return null;

            for (IScmlToken token = HeadTextToken; token != null; token = token.NextScmlToken)
            {
                if (ReferenceEquals(previousObj, token))
                {
                    return token;
                }
            }

            return null;
        }


        /// <summary>
        /// Inserts the specified object after the specified text token object.
        /// </summary>
        /// <param name="previousObj">The object after which to insert the specified object. If null or not found, the object is inserted before the closing tag.</param>
        /// <param name="obj">The text token object to insert</param>
        /// <exception cref="ArgumentNullException"><paramref name="obj" /> is a null reference.</exception>
        public void InsertTextTokenByElement(ScmlObject previousObj, ScmlObject obj)
        {
            obj = obj.AssertParameterNotNull("obj");
            System.Type newType = obj.GetType();
            bool newTypeIsElement = typeof(ScmlElement).IsAssignableFrom(newType);

            // A null or unknown previous object falls through to placing the new object before the
            // closing tag.
            IScmlToken fromToken = GetTokenByObject(previousObj);
            if (fromToken == null)
            {
                //Object not found
                // try to find a close tag.

                if (newTypeIsElement)
                {
                    // Elements must go between the open and close tags, so an element without a
                    // close tag is first rewritten.
                    IScmlToken closeToken = GetTokenOfType(ScmlTextTokenType.CloseTagMark);
                    if (closeToken == null)
                    {
                        //this object is not an ScmlElement with close tags.
                        // we need to convert this element into an Element with close tags.
                        IScmlToken endToken = GetTokenOfType(ScmlTextTokenType.EndTagMark);

                        // A self-closing form such as "/>" is replaced by ">" followed by "</",
                        // the tag name and ">", so "<a/>" becomes "<a></a>".
                        IScmlToken startToken = endToken.PreviousScmlToken;
                        this.RemoveTextToken(endToken);
                        InsertTokenAfter(startToken, new ScmlTextToken(ScmlTextTokenType.EndTagMark, ">"));
                        startToken = startToken.NextScmlToken;

                        InsertTokenAfter(startToken, new ScmlTextToken(ScmlTextTokenType.CloseTagMark, "</"));
                        startToken = startToken.NextScmlToken;
                        InsertTokenAfter(startToken, new ScmlTextToken(ScmlTextTokenType.TagName, ((ScmlElement)this).TagName));
                        startToken = startToken.NextScmlToken;
                        InsertTokenAfter(startToken, new ScmlTextToken(ScmlTextTokenType.EndTagMark, ">"));
                        closeToken = GetTokenOfType(ScmlTextTokenType.CloseTagMark);
                    }

                    // Steps back from "/" past the "<" that opens the closing tag, so insertion
                    // lands after the last content before the closing tag.
                    fromToken = closeToken.PreviousScmlToken;
                    if (fromToken.TokenType == ScmlTextTokenType.OpenTagMark)
                        fromToken = fromToken.PreviousScmlToken;
                }
                else
                {
                    // Non-element objects go just before the end mark of the opening tag, which
                    // suits attributes.
                    fromToken = GetTokenOfType(ScmlTextTokenType.EndTagMark).PreviousScmlToken;
                }
            }

            // Falls back to the tail when the chosen anchor has no predecessor.
            if (fromToken == null)
                fromToken = this.TailTextToken;

            // Skips back over trailing white space so the new object follows real content and the
            // formatter can lay out the gap; stops at the head.
            while (fromToken.TokenType == ScmlTextTokenType.WhiteSpace && fromToken.PreviousScmlToken != null)
                fromToken = fromToken.PreviousScmlToken;

            // Owner is set before linking so formatting sees the object as a child of this
            // element.
            obj.Owner = this;
            InsertTokenAfter(fromToken, obj);
            EnsureTextFormatting(fromToken, obj, false, false);
        }

        private void InsertTokenAfter(IScmlToken insertAfterToken, IScmlToken tokenToInsert)
        {

            tokenToInsert.Owner = this;

            // A null anchor inserts at the head; the old head's previous link and the tail are not
            // updated here.
            if (insertAfterToken == null)
            {
                tokenToInsert.NextScmlToken = HeadTextToken;
                HeadTextToken = tokenToInsert;
            }
            else
            {
                tokenToInsert.NextScmlToken = insertAfterToken.NextScmlToken;
                tokenToInsert.PreviousScmlToken = insertAfterToken;

                // Neighbour links are patched before the anchor's next is overwritten, since that
                // next is the old successor. The tail moves when the anchor was the tail.
                if (insertAfterToken.NextScmlToken != null)
                    insertAfterToken.NextScmlToken.PreviousScmlToken = tokenToInsert;

                insertAfterToken.NextScmlToken = tokenToInsert;

                if (TailTextToken == insertAfterToken)
                    TailTextToken = tokenToInsert;
            }
        }

        /// <summary>
        /// Gets or sets the parent <see cref="ScmlObject" />.
        /// </summary>
        public ScmlObject Owner { get; set; }

        /// <summary>
        /// Gets or sets the next <see cref="IScmlToken" />.
        /// </summary>
        public IScmlToken NextScmlToken { get; set; }

        /// <summary>
        /// Gets or sets the previous <see cref="IScmlToken" />.
        /// </summary>
        public IScmlToken PreviousScmlToken { get; set; }

        /// <summary>
        /// Gets the scml token type.
        /// </summary>
        public ScmlTextTokenType TokenType
        {
            // Every object reports itself as an Object token, which is how chain walkers tell
            // children from text.
            get { return ScmlTextTokenType.Object; }
        }
    }
}
