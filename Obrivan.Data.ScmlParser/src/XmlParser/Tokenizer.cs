/*
 * Splits a character buffer of XML-like markup into a flat sequence of XmlParserNode tokens and
 * hands each one to a callback as soon as it is cut. Both Tokenize overloads end in
 * TokenizeInternal, which reads the buffer once, front to back. For each character it asks the
 * current state of the transition table built by BuildStateMachine where to go, and whenever a
 * transition names a node type it cuts the span read since the previous cut. CreateNode then sends
 * that span to a per-kind helper, which fills line data, strips markup characters and sets flags
 * on the node held in the shared currentNode field. Whatever is left after the last cut is always
 * emitted as a final Text or WhiteSpaces node.
 */
using System;
using System.IO;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser.XmlParser
{
    /// <summary>
    /// The class is marked unsafe because TokenizeInternal reads the character-class table through
    /// a byte pointer, which C# allows only in an unsafe context. An instance keeps both the
    /// transition table and the node under construction in fields, so one instance should run one
    /// Tokenize call at a time.
    /// </summary>
    public unsafe class Tokenizer : ITokenizer
    {
        /// <summary>
        /// Building the table here means StateMachine is already set before any Tokenize call
        /// reaches TokenizeInternal, which indexes it on every character.
        /// </summary>
        public Tokenizer()
        {
            BuildStateMachine();
        }

        #region IStateMachine implementation/declaration

        /// <summary>
        /// The transition table that TokenizeInternal walks. BuildStateMachine fills it, and the
        /// public setter can replace it.
        /// </summary>
        private
            IStateMachine<TokenizerState> stateMachine;

        /// <summary>
        /// TokenizeInternal reads this property again on every step rather than caching it. A
        /// machine assigned here must answer index 0 as its entry state, and its DestinationIndex
        /// values must point into itself.
        /// </summary>
        public IStateMachine<TokenizerState>
            StateMachine
        {
            get { return stateMachine; }
            set { stateMachine = value; }
        }

        #endregion

        #region ITokenizer interface implementation

        /// <summary>
        /// Tokenize an entire file for subsequent event reads.
        /// </summary>
        public void
            Tokenize(TextReader reader, Action<XmlParserNode> onNode)
        {
            reader = reader.AssertParameterNotNull("reader");

            // The whole reader is drained into memory with ReadToEnd before the first node is cut,
            // so nothing reaches onNode until all the input has been read.
            this.Tokenize(
                characters: reader.ReadToEnd().ToCharArray(),
                onNode: onNode);
        }

        /// <summary>
        /// Produce tokens iteratively based on character input read in.
        /// </summary>
        public void
            Tokenize(char[] characters, Action<XmlParserNode> onNode)
        {
            characters = characters.AssertParameterNotNull("characters");

            // onNode is not checked here. A null callback still runs the full tokenizer, and every
            // node built is simply dropped, because TokenizeInternal tests onNode before each
            // invocation.
            this
                .TokenizeInternal(
                    chars: characters,
                    onNode: onNode);
        }

        #endregion

        #region Private methods ********************************************

        /// <summary>
        /// Internal tokenizer (producer) method, which reads in and produces
        /// tokenized nodes iteratively.
        /// </summary>
        private void
            TokenizeInternal(char[] chars, Action<XmlParserNode> onNode)
        {
            // prevLoc marks where the pending token began and location is the read head. Each
            // token is the half-open span from prevLoc.Position up to location.Position. Lines
            // count from 1, and the first line starts at offset 0.
            TokenizerPosition
                prevLoc = new TokenizerPosition()
                {
                    Position = 0,
                    LineStart = 0,
                    LineNumber = 1
                },
                location = prevLoc;

            char
                currentCharacter;

            // Every run begins at index 0 of the machine. The same integer indexer is used at the
            // bottom of the loop with the DestinationIndex of each transition.
            var
                currentState = StateMachine[0];

            // Whether or not the current "token" captured is empty space.
            bool
                previousWhiteSpaceFlag = true,
                // Whether or not current state is still empty space.
                currentWhiteSpaceFlag = true;

            // Dynamic character flags labels
            byte* cvf = XmlCharacterTypesExt.CharData.CharacterFlags;

            // Main loop
            while (location.Position < chars.Length)
            {
                // Position grows only by AdvanceBy, so a chain of transitions that all advance by
                // 0 must end in a state that consumes the character; otherwise this loop would
                // never reach the end of the buffer.
                currentCharacter = chars[location.Position];

                // The lookup is by raw char, so every state has to answer every character; the
                // Any and TextBlockChars class entries in BuildStateMachine are the catch-alls for that. An
                // entry whose last number is 0 leaves AdvanceBy at 0: the same character is read
                // again in the destination state. This lets a token end on a character that
                // belongs to the next token, without that character being consumed.
                var
                    destination = currentState[currentCharacter];

                // Advance our position
                location.Position += destination.AdvanceBy;

                // Compute rows fed
                if (destination.AdvanceBy != 0
                    && (currentCharacter == '\n'
                        || (currentCharacter == '\r'
                            && (location.Position >= chars.Length
                                || chars[location.Position] != '\n'))))
                {
                    // LineStart holds the absolute buffer offset just past the line break, not a count
                    // of characters within the line. CreateNode passes this offset on as the
                    // node's column values. For example, after "ab\r" the line starts at offset 3
                    // on line 2.
                    location.LineStart = location.Position;
                    // A CRLF pair moves to the next line only once. For "a\r\nb", the '\r' at
                    // offset 1 fails the test because the next character is '\n'; the '\n' at
                    // offset 2 then sets LineStart to 3 and the line to 2. The lookahead reads the
                    // character right after the current one only because consuming transitions
                    // move by one. A transition that advances by 0 skips this block, so a re-read
                    // line break is counted only when it is finally consumed.
                    location.LineNumber++;
                }

                // previousWhiteSpaceFlag keeps the flag as it stood before the current character
                // is examined, and that earlier value is what CreateNode receives. This fits the
                // cuts that advance by 0, where the current character belongs to the next token
                // and must not decide whether the closed token was blank.
                previousWhiteSpaceFlag = currentWhiteSpaceFlag;

                if (previousWhiteSpaceFlag)
                {
                    // The class table is indexed directly by the character's code. Between cuts
                    // the flag can only go from true to false, so reading a character twice cannot
                    // turn it back to true.
                    if ((cvf[currentCharacter] & (byte)XmlCharacterTypes.WhiteSpace) == 0)
                    {
                        currentWhiteSpaceFlag = false;
                    }
                }

                if (destination.MustProduceNode)
                {
                    // With AdvanceBy 0 the span handed over excludes the current character; with
                    // an advance of one it includes it.
                    var
                        node = CreateNode(
                            buffer: chars,
                            previousTokenLocation: prevLoc,
                            currentLocation: location,
                            type: destination.ProduceNode,
                            whiteSpace: previousWhiteSpaceFlag);

                    if (onNode != null)
                        onNode.Invoke(node);

                    // The next token starts where this one ended. TokenizerPosition is a struct,
                    // so this copies the fields, and later moves of location leave prevLoc where
                    // it was.
                    prevLoc = location;

                    // Both flags restart as true. A character that was not consumed by this cut is
                    // examined again on the next pass, so it counts toward the whitespace test of
                    // the new token.
                    currentWhiteSpaceFlag =
                        previousWhiteSpaceFlag = true;
                }

                // Change current tokenizer state
                currentState = StateMachine[destination.DestinationIndex];
            }

            // Leftovers that exist by the end of the input are emitted
            // as a final text node
            var
                lastNode =
                    this
                        .CreateNode(
                            buffer: chars,
                            previousTokenLocation: prevLoc,
                            currentLocation: location,
                            type: XmlNodeType.Text,
                            whiteSpace: previousWhiteSpaceFlag);

            // The final node is emitted even when its span is empty. For an empty buffer the loop
            // never runs and the flag is still true, so the callback receives one WhiteSpaces node
            // whose Value is the empty string of a zero-length span.
            if (onNode != null)
                onNode.Invoke(lastNode);
        }

        #region CreateNode

        /// <summary>
        /// Holds the node being filled while CreateNode runs; the helpers write into it instead of
        /// returning a node. CreateNode puts a new object here on every call, so a node already
        /// passed to onNode is not written to again by this class.
        /// </summary>
        private XmlParserNode
            currentNode = new XmlParserNode(XmlNodeType.Text);

        /// <summary>
        /// Sends the span to the helper for the node type the transition named, then returns the
        /// node that helper filled. Each helper receives the start offset from prevLoc, the end
        /// offset from location, and both line numbers and line-start offsets. A type with no case
        /// here comes back as the freshly constructed node, with no position or text set.
        /// </summary>
        private XmlParserNode
            CreateNode(
                char[] buffer,
                TokenizerPosition previousTokenLocation,
                TokenizerPosition currentLocation,
                XmlNodeType type,
                bool whiteSpace)
        {
            currentNode = new XmlParserNode(
                XmlNodeType.Text);

            switch (type)
            {
                case XmlNodeType.AttributeEqualsToken:
                    {
                        CreateNodeAttributeEqualsToken(
                            buffer: buffer,
                            startPos: previousTokenLocation.Position,
                            endPos: currentLocation.Position,
                            prevLine: previousTokenLocation.LineNumber,
                            prevCol: previousTokenLocation.LineStart,
                            line: currentLocation.LineNumber,
                            col: currentLocation.LineStart);
                        break;
                    }
                case XmlNodeType.AttributeName:
                    {
                        // Only the AttributeName and Text helpers receive the whitespace flag. The
                        // other helpers keep their kind whatever characters the span holds.
                        CreateNodeAttributeName(
                            buffer: buffer,
                            startPos: previousTokenLocation.Position,
                            endPos: currentLocation.Position,
                            prevLine: previousTokenLocation.LineNumber,
                            prevCol: previousTokenLocation.LineStart,
                            line: currentLocation.LineNumber,
                            col: currentLocation.LineStart,
                            whiteSpace: whiteSpace);
                        break;
                    }

                case XmlNodeType.AttributeValue:
                    {
                        CreateNodeAttributeValue(
                            buffer: buffer,
                            startPos: previousTokenLocation.Position,
                            endPos: currentLocation.Position,
                            prevLine: previousTokenLocation.LineNumber,
                            prevCol: previousTokenLocation.LineStart,
                            line: currentLocation.LineNumber,
                            col: currentLocation.LineStart);
                        break;
                    }

                case XmlNodeType.Comment:
                    {
                        CreateNodeComment(
                            buffer: buffer,
                            startPos: previousTokenLocation.Position,
                            endPos: currentLocation.Position,
                            prevLine: previousTokenLocation.LineNumber,
                            prevCol: previousTokenLocation.LineStart,
                            line: currentLocation.LineNumber,
                            col: currentLocation.LineStart);
                        break;
                    }

                case XmlNodeType.EndElement:
                    {
                        CreateNodeEndElement(
                            buffer: buffer,
                            startPos: previousTokenLocation.Position,
                            endPos: currentLocation.Position,
                            prevLine: previousTokenLocation.LineNumber,
                            prevCol: previousTokenLocation.LineStart,
                            line: currentLocation.LineNumber,
                            col: currentLocation.LineStart);
                        break;
                    }

                case XmlNodeType.EndTagToken:
                    {
                        CreateNodeEndTagToken(
                            buffer: buffer,
                            startPos: previousTokenLocation.Position,
                            endPos: currentLocation.Position,
                            prevLine: previousTokenLocation.LineNumber,
                            prevCol: previousTokenLocation.LineStart,
                            line: currentLocation.LineNumber,
                            col: currentLocation.LineStart);
                        break;
                    }

                case XmlNodeType.StartElement:
                    {
                        CreateNodeStartElement(
                            buffer: buffer,
                            startPos: previousTokenLocation.Position,
                            endPos: currentLocation.Position,
                            prevLine: previousTokenLocation.LineNumber,
                            prevCol: previousTokenLocation.LineStart,
                            line: currentLocation.LineNumber,
                            col: currentLocation.LineStart);
                        break;
                    }

                // WhiteSpaces and Text share one helper, which chooses between them from the
                // whitespace flag alone. A requested WhiteSpaces node over a span that has a
                // non-blank character therefore comes back as Text.
                case XmlNodeType.WhiteSpaces:
                case XmlNodeType.Text:
                    {
                        CreateNodeText(
                            buffer: buffer,
                            startPos: previousTokenLocation.Position,
                            endPos: currentLocation.Position,
                            prevLine: previousTokenLocation.LineNumber,
                            prevCol: previousTokenLocation.LineStart,
                            line: currentLocation.LineNumber,
                            col: currentLocation.LineStart,
                            whiteSpace: whiteSpace);
                        break;
                    }
                case XmlNodeType.ProcessingInstructionEnd:
                    {
                        CreateNodeProcessingInstructionEnd(
                            buffer: buffer,
                            startPos: previousTokenLocation.Position,
                            endPos: currentLocation.Position,
                            prevLine: previousTokenLocation.LineNumber,
                            prevCol: previousTokenLocation.LineStart,
                            line: currentLocation.LineNumber,
                            col: currentLocation.LineStart);
                        break;
                    }
                case XmlNodeType.ProcessingInstructionStart:
                    {
                        CreateNodeProcessingInstructionStart(
                            buffer: buffer,
                            startPos: previousTokenLocation.Position,
                            endPos: currentLocation.Position,
                            prevLine: previousTokenLocation.LineNumber,
                            prevCol: previousTokenLocation.LineStart,
                            line: currentLocation.LineNumber,
                            col: currentLocation.LineStart);
                        break;
                    }
            }

            return currentNode;
        }

        private static string
            GetString(
                char[] buffer,
                int startPos,
                int length)
        {
            // Copies length characters from startPos into a new string. The span must lie inside
            // the buffer and length must not be negative, or the string constructor throws
            // ArgumentOutOfRangeException. Helpers that skip leading characters therefore need
            // spans at least that long.
            return new string(
                buffer,
                startPos,
                length);
        }

        #region Specific CreateNode Implementations

        /// <summary>
        /// Needs a span of at least two characters, because two characters are skipped before the
        /// name is read.
        /// </summary>
        private void
            CreateNodeProcessingInstructionStart(
                char[] buffer,
                int startPos,
                int endPos,
                int prevLine,
                int prevCol,
                int line,
                int col)
        {
            int
                length = endPos - startPos;

            currentNode.NodeType = XmlNodeType.ProcessingInstructionStart;

            currentNode.StartLine = prevLine;
            currentNode.StartColumn = prevCol;
            currentNode.EndLine = line;
            currentNode.EndColumn = col;
            // For the span "<?xml", starting at '<' with length 5, startPos + 2 and length 3 give
            // the name "xml".
            currentNode.NodeName = GetString(
                buffer: buffer,
                startPos: startPos + 2,
                length: length - 2);
        }

        /// <summary>
        /// Keeps the whole span as Value with nothing trimmed; NodeName is left unset.
        /// </summary>
        private void
            CreateNodeProcessingInstructionEnd(
                char[] buffer,
                int startPos,
                int endPos,
                int prevLine,
                int prevCol,
                int line,
                int col)
        {
            int
                length = endPos - startPos;

            currentNode.NodeType = XmlNodeType.ProcessingInstructionEnd;

            currentNode.StartLine = prevLine;
            currentNode.StartColumn = prevCol;
            currentNode.EndLine = line;
            currentNode.EndColumn = col;
            currentNode.Value = GetString(
                buffer: buffer,
                startPos: startPos,
                length: length);
        }

        private void
            CreateNodeStartElement(
                char[] buffer,
                int startPos,
                int endPos,
                int prevLine,
                int prevCol,
                int line,
                int col)
        {
            int
                length = endPos - startPos;

            currentNode.NodeType = XmlNodeType.StartElement;

            currentNode.StartLine = prevLine;
            currentNode.StartColumn = prevCol;
            currentNode.EndLine = line;
            currentNode.EndColumn = col;

            // One leading character is skipped. The span "<item" has length 5, so startPos + 1 and
            // length 4 give "item". A one-character span "<" gives an empty name.
            currentNode.NodeName = GetString(
                buffer: buffer,
                startPos: startPos + 1,
                length: length - 1);
        }

        private void
            CreateNodeEndElement(
                char[] buffer,
                int startPos,
                int endPos,
                int prevLine,
                int prevCol,
                int line,
                int col)
        {
            int
                length = endPos - startPos;

            currentNode.NodeType = XmlNodeType.EndElement;

            currentNode.StartLine = prevLine;
            currentNode.StartColumn = prevCol;
            currentNode.EndLine = line;
            currentNode.EndColumn = col;
            // Two leading characters are skipped, so the span "</item" of length 6 gives "item".
            currentNode.NodeName = GetString(
                buffer: buffer,
                startPos: startPos + 2,
                length: length - 2);
        }

        /// <summary>
        /// Strips one double quote from each end when present and records in HasOpenQuote and
        /// HasCloseQuote which quotes were found, so an unclosed value can be told apart. Value is
        /// set only when the span has at least two characters.
        /// </summary>
        private void
            CreateNodeAttributeValue(
                char[] buffer,
                int startPos,
                int endPos,
                int prevLine,
                int prevCol,
                int line,
                int col)
        {
            int
                length = endPos - startPos;

            currentNode.NodeType = XmlNodeType.AttributeValue;

            currentNode.StartLine = prevLine;
            currentNode.StartColumn = prevCol;
            currentNode.EndLine = line;
            currentNode.EndColumn = col;

            // For the span "\"abc\"" of length 5, the closing quote brings length down to 4, and
            // the opening quote moves startPos up by one and length down to 3, giving "abc". The
            // two-character span "\"\"" ends with length 0 and an empty Value.
            if (length >= 2)
            {
                currentNode.HasCloseQuote =
                    buffer[endPos - 1] == '"';
                if (currentNode.HasCloseQuote)
                    length--;

                currentNode.HasOpenQuote =
                    buffer[startPos] == '"';
                if (currentNode.HasOpenQuote)
                {
                    startPos++;
                    length--;
                }

                currentNode.Value = GetString(
                    buffer: buffer,
                    startPos: startPos,
                    length: length);
            }
            else if (length == 1)
            {
                // A one-character span is checked only as an opening quote, so a lone '"' counts
                // as opening and never as closing. Value stays as the constructor left it.
                currentNode.HasOpenQuote =
                    buffer[startPos] == '"';
                currentNode.HasCloseQuote = false;
            }
            else
            {
                // An empty span sets both quote flags to false and also leaves Value unset.
                currentNode.HasOpenQuote =
                    currentNode.HasCloseQuote = false;
            }
        }

        private void
            CreateNodeAttributeName(
                char[] buffer,
                int startPos,
                int endPos,
                int prevLine,
                int prevCol,
                int line,
                int col,
                bool whiteSpace)
        {
            int
                length = endPos - startPos;

            currentNode.NodeType = XmlNodeType.AttributeName;

            currentNode.StartLine = prevLine;
            currentNode.StartColumn = prevCol;
            currentNode.EndLine = line;
            currentNode.EndColumn = col;

            // If nothing but whitespace was read since the last cut, the node is retyped as
            // WhiteSpaces and NodeName stays unset. Otherwise the whole span becomes the name,
            // untrimmed.
            if (whiteSpace)
            {
                currentNode.NodeType = XmlNodeType.WhiteSpaces;
            }
            else
            {
                currentNode.NodeName = GetString(
                    buffer: buffer,
                    startPos: startPos,
                    length: length);
            }
        }

        private void
            CreateNodeComment(
                char[] buffer,
                int startPos,
                int endPos,
                int prevLine,
                int prevCol,
                int line,
                int col)
        {
            int
                length = endPos - startPos;

            currentNode.NodeType = XmlNodeType.Comment;

            currentNode.StartLine = prevLine;
            currentNode.StartColumn = prevCol;
            currentNode.EndLine = line;
            currentNode.EndColumn = col;

            // The span is kept exactly as cut; no delimiter characters are stripped here.
            currentNode.Value = GetString(
                buffer: buffer,
                startPos: startPos,
                length: length);
        }

        private void
            CreateNodeText(
                char[] buffer,
                int startPos,
                int endPos,
                int prevLine,
                int prevCol,
                int line,
                int col,
                bool whiteSpace)
        {
            int
                length = endPos - startPos;

            currentNode.NodeType = XmlNodeType.Text;

            currentNode.StartLine = prevLine;
            currentNode.StartColumn = prevCol;
            currentNode.EndLine = line;
            currentNode.EndColumn = col;

            currentNode.Value = GetString(
                buffer: buffer,
                startPos: startPos,
                length: length);

            // Value is already set at this point, so a node retyped as WhiteSpaces still carries
            // the blank characters it covered.
            if (whiteSpace)
            {
                currentNode.NodeType = XmlNodeType.WhiteSpaces;
            }
        }

        private void
            CreateNodeEndTagToken(
                char[] buffer,
                int startPos,
                int endPos,
                int prevLine,
                int prevCol,
                int line,
                int col)
        {
            int
                length = endPos - startPos;

            currentNode.NodeType = XmlNodeType.EndTagToken;

            currentNode.StartLine = prevLine;
            currentNode.StartColumn = prevCol;
            currentNode.EndLine = line;
            currentNode.EndColumn = col;

            currentNode.Value = GetString(
                buffer: buffer,
                startPos: startPos,
                length: length);

            // Only the length is checked, not which characters the span holds. A two-character
            // span such as "/>" marks the tag as empty, and a one-character ">" does not.
            currentNode.IsEmptyTag = (length == 2);
        }

        private void
            CreateNodeAttributeEqualsToken(
                char[] buffer,
                int startPos,
                int endPos,
                int prevLine,
                int prevCol,
                int line,
                int col)
        {
            int
                length = endPos - startPos;

            currentNode.NodeType = XmlNodeType.AttributeEqualsToken;

            currentNode.StartLine = prevLine;
            currentNode.StartColumn = prevCol;
            currentNode.EndLine = line;
            currentNode.EndColumn = col;

            // Value holds the span as cut, which is normally the '=' the Equals state consumed.
            currentNode.Value = GetString(
                buffer: buffer,
                startPos: startPos,
                length: length);
        }

        #endregion

        #endregion

        #endregion

        #region State machine methods

        /// <summary>
        /// Each TokenizerState lists entries made of a character, a character array or a character
        /// class, most followed by a destination path, an optional node type and an optional
        /// advance. Paths are slash-separated names of the nested groups built below, and the root
        /// group has no name. For example, "/Node/StartTag/Attribute/Start" is the Start state of
        /// the Attribute group inside StartTag inside Node. The method is public, and each call
        /// builds a new tree and assigns it to StateMachine.
        /// </summary>
        public
            void
            BuildStateMachine()
        {
            // Start
            var
                StartGroup = new TokenizerStateGroup(null);

            // The root Start state has the same two entries as /Node/Start. '<' opens a tag, and a
            // text character moves to TextBlock with advance 0, so TextBlock reads it again as the
            // first character of the text.
            var
                Start = new TokenizerState("Start")
                    {
                        {'<', "/Node/OpenningTagToken", null},
                        {XmlCharacterTypes.TextBlockChars, "/Node/TextBlock", null, 0}
                    };

            StartGroup.Add(Start);

            // Node
            var
                NodeStart = new TokenizerState("Start")
                    {
                        {'<', "/Node/OpenningTagToken", null},
                        {XmlCharacterTypes.TextBlockChars, "/Node/TextBlock", null, 0}
                    };

            // At '<' the pending Text node is cut without consuming the character, so /Node/Start
            // reads the '<' and opens a tag. For example, "ab<" gives the Text "ab". The '\n'
            // entry also names a Text node but gives no advance of 0, so the newline stays inside
            // the node it cuts.
            var
                NodeTextBlock = new TokenizerState("TextBlock")
                    {
                        {'\n', "/Node/TextBlock", XmlNodeType.Text},
                        {XmlCharacterTypes.TextBlockChars, null, null},
                        {'<', "/Node/Start", XmlNodeType.Text, 0}
                    };

            // Reached after '<' is consumed. '!', '?' and '/' choose a comment, a processing
            // instruction or a closing tag. A letter or digit goes to StartTag/Start with advance
            // 0, so the first character of the name is read there again. Any other character cuts
            // a StartElement at once without consuming it; when that span is just "<",
            // CreateNodeStartElement gives it an empty name.
            var
                NodeOpeningTagToken = new TokenizerState("OpenningTagToken")
                    {
                        {'!', "/Node/Comment/Start"},
                        {'?', "/Node/ProcessingInstruction/Start"},
                        {'/', "/Node/CloseTag/Start"},
                        {XmlCharacterTypes.LetterDigit, "/Node/StartTag/Start", null, 0},
                        {XmlCharacterTypes.Any, "/Node/StartTag/Start", XmlNodeType.StartElement, 0}
                    };

            // The StartTag, CloseTag, ProcessingInstruction and Comment groups are added to
            // NodeGroup further down, which is why all their paths begin with /Node.
            var
                NodeGroup = new TokenizerStateGroup("Node")
                    {
                        NodeStart,
                        NodeTextBlock,
                        NodeOpeningTagToken
                    };

            // Node/StartTag
            var
                StartTagStart = new TokenizerState("Start")
                    {
                        {XmlCharacterTypes.LetterDigit, "/Node/StartTag/TagName", null},
                        {'<', "/Node/Start", XmlNodeType.Text, 0},
                        {'>', "/Node/StartTag/EndTag"},
                        {'/', "/Node/StartTag/EmptyTag/Start"},
                        {XmlCharacterTypes.WhiteSpace, "/Node/StartTag/TagWhiteSpace", null, 0},
                        {'=', "/Node/StartTag/Attribute/Start", null, 0},
                        {'"', "/Node/StartTag/Attribute/Start", null, 0}
                    };

            // Node/StartTag/TagName
            var
                StartTagTagName = new TokenizerState("TagName",
                    XmlNodeType.StartElement)
                    {
                        {XmlCharacterTypes.LetterDigit, null},
                        {XmlCharacterTypes.WhiteSpace, "/Node/StartTag/TagWhiteSpace", null, 0},
                        {XmlCharacterTypes.Any, "/Node/StartTag/Start", null, 0}
                    };

            // Node/StartTag/TagWhiteSpace
            var
                StartTagTagWhiteSpace = new TokenizerState("TagWhiteSpace",
                    XmlNodeType.Text)
                    {
                        {'\n', "/Node/StartTag/TagWhiteSpace"},
                        {XmlCharacterTypes.WhiteSpace, null},
                        {new[] {'/', '>'}, "/Node/StartTag/Start", null, 0},
                        {XmlCharacterTypes.Any, "/Node/StartTag/Attribute/Start", null, 0}
                    };

            // Node/StartTag/Attribute
            var
                StartTagAttributeStart = new TokenizerState("Start")
                    {
                        {XmlCharacterTypes.LetterDigit, "/Node/StartTag/Attribute/Name"},

                        {XmlCharacterTypes.WhiteSpace, "/Node/StartTag/Attribute/WhiteSpace"},
                        {new[] {'/', '>'}, "/Node/StartTag/Start", null, 0},

                        {'"', "/Node/StartTag/Attribute/Value"},
                        {'=', "/Node/StartTag/Attribute/Equals"},

                        {'<', "/Node/Start", null, 0}
                    };

            // A name runs over letters and digits; whitespace, '=' or any other character ends it
            // with advance 0 so the next state reads that character again. Attribute/Start is
            // where names, values and '=' tokens return: it sends a letter or digit here,
            // whitespace to Attribute/WhiteSpace, '"' to Value and '=' to Equals. It returns '/'
            // or '>' to StartTag/Start and '<' to /Node/Start, these last three without consuming.
            var
                StartTagAttributeName = new TokenizerState("Name",
                    XmlNodeType.AttributeName)
                    {
                        {XmlCharacterTypes.LetterDigit, null},

                        {XmlCharacterTypes.WhiteSpace, "/Node/StartTag/Attribute/WhiteSpace", null, 0},

                        {'=', "/Node/StartTag/Attribute/Start", null, 0},
                        {XmlCharacterTypes.Any, "/Node/StartTag/Attribute/Start", null, 0}
                    };

            // Collects a run of blanks inside a tag; the first other character goes back to
            // Attribute/Start unconsumed.
            var
                StartTagAttributeWhiteSpace = new TokenizerState("WhiteSpace",
                    XmlNodeType.Text)
                    {
                        {'\n', "/Node/StartTag/Attribute/WhiteSpace"},
                        {XmlCharacterTypes.WhiteSpace, null},
                        {XmlCharacterTypes.Any, "/Node/StartTag/Attribute/Start", null, 0}
                    };

            // Entered after '=' is consumed, so the next character, quote or not, cuts an
            // AttributeEqualsToken with advance 0. Its span ends right after the '=', and when a
            // quote follows, prevLoc is left on that quote for the value that comes next.
            var
                StartTagAttributeEquals = new TokenizerState("Equals")
                    {
                        {'"', "/Node/StartTag/Attribute/Start",
                            XmlNodeType.AttributeEqualsToken, 0},
                        {XmlCharacterTypes.Any, "/Node/StartTag/Attribute/Start",
                            XmlNodeType.AttributeEqualsToken, 0}
                    };

            // Entered after the opening '"' is consumed. AttributeValue-class characters stay here
            // and a second '"' moves to EndValue. Any other character cuts the value unclosed,
            // with advance 0, and CreateNodeAttributeValue then finds no closing quote.
            var
                StartTagAttributeValue = new TokenizerState("Value")
                    {
                        {XmlCharacterTypes.AttributeValue, null},
                        {'"', "/Node/StartTag/Attribute/EndValue"},
                        { XmlCharacterTypes.Any,
                            "/Node/StartTag/Attribute/Start",
                            XmlNodeType.AttributeValue,
                            0
                        }
                    };

            // Entered after the closing '"' is consumed. The next character, whatever it is, cuts
            // the value with advance 0, so the span ends with the closing quote and HasCloseQuote
            // is set.
            var
                StartTagAttributeEndValue = new TokenizerState("EndValue")
                    {
                        { XmlCharacterTypes.Any,
                            "/Node/StartTag/Attribute/Start",
                            XmlNodeType.AttributeValue,
                            0
                        }
                    };

            var
                StartTagAttribute = new TokenizerStateGroup("Attribute")
                    {
                        StartTagAttributeStart,
                        StartTagAttributeName,
                        StartTagAttributeWhiteSpace,
                        StartTagAttributeEquals,
                        StartTagAttributeValue,
                        StartTagAttributeEndValue
                    };

            // Node/StartTag/EmptyTag
            var
                StartTagEmptyTagStart = new TokenizerState("Start")
                    {
                        {'>', "/Node/Start", XmlNodeType.EndTagToken},
                        {XmlCharacterTypes.Any, "/Node/StartTag/Attribute/Start", null, 0}
                    };

            // After '/', a '>' cuts an EndTagToken and consumes it; when prevLoc sits on the '/',
            // the span is "/>" and its length of 2 sets IsEmptyTag. Any other character goes back
            // to Attribute/Start unconsumed, and the '/' already read stays in the span of
            // whatever token is cut next.
            var
                StartTagEmptyTag = new TokenizerStateGroup("EmptyTag")
                    {
                        StartTagEmptyTagStart
                    };

            // Node/StartTag/EndTag
            var
                StartTagEndTag = new TokenizerState("EndTag")
                    {
                        {XmlCharacterTypes.Any, "/Node/Start",
                            XmlNodeType.EndTagToken, 0
                        }
                    };

            // StartTag/Start is the hub of an opening tag: '>' goes to EndTag, '/' to EmptyTag,
            // whitespace to TagWhiteSpace, and '=' or '"' to Attribute/Start without being
            // consumed. EndTag is entered after '>' is consumed and cuts the EndTagToken only at
            // the following character. If the input ends right after that '>', no such character
            // arrives, and the '>' ends up in the final Text node instead.
            var
                StartTagGroup = new TokenizerStateGroup("StartTag")
                    {
                        StartTagStart,
                        StartTagTagName,
                        StartTagTagWhiteSpace,
                        StartTagAttribute,
                        StartTagEmptyTag,
                        StartTagEndTag
                    };

            NodeGroup.Add(StartTagGroup);

            // Node/CloseTag
            var
                CloseTagStart = new TokenizerState("Start")
                    {
                        {XmlCharacterTypes.LetterDigit, "/Node/CloseTag/TagName"},
                        {XmlCharacterTypes.WhiteSpace, "/Node/CloseTag/TagWhiteSpace", XmlNodeType.EndElement},
                        {'>', "/Node/CloseTag/EndTag", XmlNodeType.EndElement}
                    };

            // Reached from CloseTag/Start on a letter or digit. '>' ends the name with advance 0
            // and goes to EndTag, so for "</a>" the '>' is read here, read again in EndTag and
            // only then consumed.
            var
                CloseTagTagName = new TokenizerState("TagName",
                    XmlNodeType.EndElement)
                    {
                        {XmlCharacterTypes.LetterDigit, null},
                        {'>', "/Node/CloseTag/EndTag", null, 0},
                        {XmlCharacterTypes.WhiteSpace, "/Node/CloseTag/TagWhiteSpace", null, 0},
                        {XmlCharacterTypes.Any, "/Node/CloseTag/TagText", null, 0} // will probably never be executed, but included regardless
                    };

            // Blanks after a closing tag name stay here. '/' returns to CloseTag/Start and any
            // other character goes to TagText; both cut a Text node over the blanks, with advance
            // 0.
            var
                CloseTagTagWhiteSpace = new TokenizerState("TagWhiteSpace")
                    {
                        {'\n', "/Node/CloseTag/TagWhiteSpace"},
                        {XmlCharacterTypes.WhiteSpace, null},
                        {'/', "/Node/CloseTag/Start", XmlNodeType.Text, 0},
                        {XmlCharacterTypes.Any, "/Node/CloseTag/TagText", XmlNodeType.Text, 0} // will probably never be executed, but included regardless
                    };

            // Used for unexpected characters inside a closing tag: '>' goes to EndTag, '<' to
            // /Node/Start, and every other character is consumed with an explicit advance of 1.
            var
                CloseTagTagText = new TokenizerState("TagText",
                    XmlNodeType.Text, 0)
                    {
                        {'<', "/Node/Start"},
                        {'>', "/Node/CloseTag/EndTag"},
                        {XmlCharacterTypes.Any, null, null, 1}
                    };

            // When reached from TagName, the '>' is still unread. This entry consumes it and cuts
            // an EndTagToken that includes it, so a closing tag at the very end of the input still
            // gets that node, unlike StartTag/EndTag.
            var
                CloseTagEndTag = new TokenizerState("EndTag")
                    {
                        { XmlCharacterTypes.Any, "/Node/Start", XmlNodeType.EndTagToken }
                    };

            var
                CloseTagGroup = new TokenizerStateGroup("CloseTag")
                    {
                        CloseTagStart,
                        CloseTagTagName,
                        CloseTagTagWhiteSpace,
                        CloseTagTagText,
                        CloseTagEndTag
                    };

            NodeGroup.Add(CloseTagGroup);

            // Node/ProcessingInstruction
            var
                PIStart = new TokenizerState("Start")
                    {
                        { XmlCharacterTypes.LetterDigit, "/Node/ProcessingInstruction/PITarget" }
                    };

            // Entered after '?' inside a processing instruction. '>' goes to End, and whitespace
            // or a letter or digit cut a Text node and carry on. '<' cuts Text without consuming
            // and goes to "/Start", the root Start state rather than /Node/Start; it is the only
            // path in this method that names the root state.
            var
                PIFirstEndToken = new TokenizerState("FirstEndToken")
                    {
                        { '>', "/Node/ProcessingInstruction/End" },
                        { XmlCharacterTypes.WhiteSpace, "/Node/ProcessingInstruction/PIWhiteSpace", XmlNodeType.Text },
                        { XmlCharacterTypes.LetterDigit, "/Node/ProcessingInstruction/Attribute/Start", XmlNodeType.Text },
                        { '<', "/Start", XmlNodeType.Text, 0 }
                    };

            // Entered after '>' is consumed. The next character cuts a ProcessingInstructionEnd
            // with advance 0, so the span ends with the '>'. As with StartTag/EndTag, a '>' at the
            // very end of the input produces no such node.
            var
                PIEnd = new TokenizerState("End")
                    {
                        { XmlCharacterTypes.Any, "/Node/Start", XmlNodeType.ProcessingInstructionEnd, 0 }
                    };

            // The target after "<?" runs over letters and digits. '?' goes straight to
            // FirstEndToken, whitespace goes to PIWhiteSpace, and anything else goes back to the
            // ProcessingInstruction Start state; the last two keep the character unread.
            var
                PIPITarget = new TokenizerState("PITarget",
                    XmlNodeType.ProcessingInstructionStart)
                    {
                        { '?', "/Node/ProcessingInstruction/FirstEndToken" },
                        { XmlCharacterTypes.LetterDigit, null },
                        { XmlCharacterTypes.WhiteSpace, "/Node/ProcessingInstruction/PIWhiteSpace", null, 0 },
                        { XmlCharacterTypes.Any, "/Node/ProcessingInstruction/Start", null, 0 }
                    };

            // Blanks inside a processing instruction stay here. '?' heads for the end, and any
            // other character is read again by Attribute/Start.
            var
                PIPIWhiteSpace = new TokenizerState("PIWhiteSpace",
                    XmlNodeType.Text)
                    {
                        { '?', "/Node/ProcessingInstruction/FirstEndToken" },
                        { '\n', "/Node/ProcessingInstruction/PIWhiteSpace" },
                        { XmlCharacterTypes.WhiteSpace, null },
                        { XmlCharacterTypes.Any, "/Node/ProcessingInstruction/Attribute/Start", null, 0 }
                    };

            // Routes like the StartTag Attribute/Start, but '?' leads to FirstEndToken and '>'
            // goes straight to End. '<' leaves for /Node/Start without being consumed.
            var
                PIAttributeStart = new TokenizerState("Start")
                    {
                        { '?', "/Node/ProcessingInstruction/FirstEndToken" },
                        { '"', "/Node/ProcessingInstruction/Attribute/Value" },
                        { '=', "/Node/ProcessingInstruction/Attribute/Equals" },
                        { '<', "/Node/Start", null, 0 },
                        { '>', "/Node/ProcessingInstruction/End" },
                        { XmlCharacterTypes.LetterDigit, "/Node/ProcessingInstruction/Attribute/Name" },
                        { XmlCharacterTypes.WhiteSpace, "/Node/ProcessingInstruction/PIWhiteSpace" }
                    };

            // Name, WhiteSpace, Equals, Value and EndValue here match their StartTag counterparts
            // entry for entry, apart from the paths under /Node/ProcessingInstruction/Attribute.
            var
                PIAttributeName = new TokenizerState("Name",
                    XmlNodeType.AttributeName)
                    {
                        { XmlCharacterTypes.LetterDigit,
                            null },
                        { XmlCharacterTypes.WhiteSpace,
                            "/Node/ProcessingInstruction/Attribute/WhiteSpace",
                            null, 0 },
                        { '=',
                            "/Node/ProcessingInstruction/Attribute/Start",
                            null, 0 },
                        { XmlCharacterTypes.Any,
                            "/Node/ProcessingInstruction/Attribute/Start",
                            null, 0 }
                    };

            var
                PIAttributeWhiteSpace = new TokenizerState("WhiteSpace",
                    XmlNodeType.Text)
                    {
                        { '\n',
                            "/Node/ProcessingInstruction/Attribute/WhiteSpace" },
                        { XmlCharacterTypes.WhiteSpace, null },
                        { XmlCharacterTypes.Any, "/Node/ProcessingInstruction/Attribute/Start",
                            null, 0 }
                    };

            var
                PIAttributeEquals = new TokenizerState("Equals")
                    {
                        { '"', "/Node/ProcessingInstruction/Attribute/Start",
                            XmlNodeType.AttributeEqualsToken, 0 },
                        { XmlCharacterTypes.Any, "/Node/ProcessingInstruction/Attribute/Start",
                            XmlNodeType.AttributeEqualsToken, 0 }
                    };

            var
                PIAttributeValue = new TokenizerState("Value")
                    {
                        { XmlCharacterTypes.AttributeValue, null },
                        { '"', "/Node/ProcessingInstruction/Attribute/EndValue" },
                        { XmlCharacterTypes.Any, "/Node/ProcessingInstruction/Attribute/Start",
                            XmlNodeType.AttributeValue, 0 }
                    };

            var
                PIAttributeEndValue = new TokenizerState("EndValue")
                    {
                        { XmlCharacterTypes.Any, "/Node/ProcessingInstruction/Attribute/Start",
                            XmlNodeType.AttributeValue, 0 }
                    };

            var
                PIAttribute = new TokenizerStateGroup("Attribute")
                    {
                        PIAttributeStart,
                        PIAttributeName,
                        PIAttributeWhiteSpace,
                        PIAttributeEquals,
                        PIAttributeValue,
                        PIAttributeEndValue
                    };

            var
                PIGroup = new TokenizerStateGroup("ProcessingInstruction")
                    {
                        PIStart,
                        PIFirstEndToken,
                        PIEnd,
                        PIPITarget,
                        PIPIWhiteSpace,
                        PIAttribute
                    };

            NodeGroup.Add(PIGroup);

            // Node/Comment
            var
                CommentStart = new TokenizerState("Start")
                    {
                        {'-', "/Node/Comment/SecondMark"},
                        { XmlCharacterTypes.Any, "/Node/Start", XmlNodeType.Text }
                    };

            // After "<!", a comment needs two '-' characters in a row. Start and SecondMark send
            // any other character to /Node/Start with a Text node that consumes it, so "<!x" is
            // cut as text.
            var
                CommentSecondMark = new TokenizerState("SecondMark")
                    {
                        {'-', "/Node/Comment/CommentText"},
                        { XmlCharacterTypes.Any, "/Node/Start", XmlNodeType.Text }
                    };

            var
                CommentCommentText = new TokenizerState("CommentText")
                    {
                        {'-', "/Node/Comment/FirstClosingMark"},
                        {XmlCharacterTypes.TextBlockChars, '<', null}
                    };

            // Comment text ends only at "-->": one '-' moves here, a second moves to
            // SecondClosingMark, and a text character after one or two dashes returns to
            // CommentText. So "a-b" and "a--b" stay inside the comment.
            var
                CommentFirstClosingMark = new TokenizerState("FirstClosingMark")
                    {
                        {'-', "/Node/Comment/SecondClosingMark"},
                        {XmlCharacterTypes.TextBlockChars, '<', "/Node/Comment/CommentText"}
                    };

            // Only this '>' entry names the Comment node, and since it consumes the '>', the
            // comment's span ends with it.
            var
                CommentSecondClosingMark = new TokenizerState("SecondClosingMark")
                    {
                        {'>', "/Node/Start", XmlNodeType.Comment},
                        {XmlCharacterTypes.TextBlockChars, '<', "/Node/Comment/CommentText"}
                    };

            var
                CommentGroup = new TokenizerStateGroup("Comment")
                    {
                        CommentStart,
                        CommentSecondMark,
                        CommentCommentText,
                        CommentFirstClosingMark,
                        CommentSecondClosingMark
                    };

            NodeGroup.Add(CommentGroup);

            // NodeGroup goes under the unnamed root only after all four subgroups are in it, so
            // every /Node path is present in the tree when Build runs.
            StartGroup.Add(NodeGroup);

            // Any character other than '<' stays in this state. '<' cuts a Text node with advance
            // 0 and rejoins /Node/Start, which then opens a tag.
            var
                UnsupportedTransitionState = new TokenizerState("UnsupportedTransitionState")
                    {
                        {'<', "/Node/Start", XmlNodeType.Text, 0},
                        {XmlCharacterTypes.Any, null}
                    };

            StartGroup.Add(UnsupportedTransitionState);

            this.StateMachine = StartGroup;

            StartGroup.Build();

        }

        /// <summary>
        /// A value type, so each assignment between prevLoc and location copies all three fields.
        /// Position is the absolute read offset, LineStart is the offset just past the last
        /// consumed line break, and LineNumber counts from 1.
        /// </summary>
        private struct TokenizerPosition
        {
            public int
                Position,
                LineStart,
                LineNumber;
        }
        #endregion

    }
}
