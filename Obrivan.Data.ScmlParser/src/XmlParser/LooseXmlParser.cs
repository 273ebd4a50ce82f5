/*
 * Validates loosely formed XML as it is tokenized. LooseXmlParser builds a table-driven state
 * machine once, and each Parse call streams tokens from the tokenizer into a fresh worker. For
 * each token the worker looks up a transition in the current state, falling back to the shared
 * ErrorState, and reports any transition error. It then tracks open elements and processing
 * instructions on a stack to catch unclosed or mismatched tags, and finally forwards the token to
 * the listener. StateGroup flattens nested groups of named states into an indexed array and
 * resolves destination paths to indexes in Build, which must run before states are indexed or
 * enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrivan.Data.Resources;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser.XmlParser
{
    public class LooseXmlParser
    {
        /// <summary>
        /// Never null once constructed, because both the constructor and ClearCachedParserData
        /// substitute a new Tokenizer for null.
        /// </summary>
        private ITokenizer tokenizer;

        /// <summary>
        /// Publicly settable, but the worker indexes it directly, so a replacement must already
        /// have had Build called. The worker treats index 0 as the start state and index 1 as the
        /// fallback error state.
        /// </summary>
        public ValidatorStateGroup StateMachine { get; set; }

        public void Parse(TextReader reader, IXmlValidatorListener listener)
        {
            // A new worker per call keeps the current state, the open-tag stack and the listener
            // private to this parse.
            LooseXmlParserWorker worker = new LooseXmlParserWorker(this, listener);

            // The tokenizer hands each token to OnNode in document order, so validation and
            // listener callbacks happen while the input is still being read.
            tokenizer.Tokenize(reader, worker.OnNode);

            // Runs after the last token so that an element still open at end of input is reported.
            worker.Finish();
        }

        /// <summary>
        /// Only the tokenizer is replaced, with null meaning Tokenizer. The built state machine
        /// is kept.
        /// </summary>
        public void ClearCachedParserData(ITokenizer newTokenizer = null)
        {
            tokenizer = newTokenizer ?? new Tokenizer();
        }

        /// <summary>
        /// A null tokenizer falls back to Tokenizer. The state machine is built once here and
        /// shared by every Parse call. Each call gets its own worker, so parse state does not leak
        /// between calls.
        /// </summary>
        public LooseXmlParser(ITokenizer tokenizer)
        {
            this.tokenizer = tokenizer ?? new Tokenizer();

            // Destination paths are the full state names built by RegisterGroup. The root group is
            // unnamed, so its states become /Start and /ErrorState, and nested ones become names
            // like /Node/OpenTag/Attribute/Name. A destination with a null name loops back to its
            // own state. The root's own states are registered before its subgroups, so Start gets
            // index 0 and ErrorState gets index 1, which the worker relies on. Every ErrorState
            // entry reports UnexpectedTokenFound and loops back to ErrorState.
            StateMachine = new ValidatorStateGroup
            {
                new ValidatorState("Start")
                {
                    // Text at the document root is reported and the state stays at Start. The
                    // StartElement entry hands over to /Node/Start, whose own StartElement entry
                    // moves into /Node/OpenTag/Start when the worker's loop looks the same token
                    // up again.
                    new ValidatorStateDestination(XmlNodeType.Text,null,XmlErrors.InvalidTextInDocumentRoot),
                    new ValidatorStateDestination(XmlNodeType.WhiteSpaces),
                    new ValidatorStateDestination(XmlNodeType.Comment),
                    new ValidatorStateDestination(XmlNodeType.StartElement,"/Node/Start",null,false),
                    new ValidatorStateDestination(XmlNodeType.ProcessingInstructionStart,"/ProcessingInstruction/Start")
                },
                new ValidatorState("ErrorState")
                {
                    new ValidatorStateDestination(XmlNodeType.AttributeEqualsToken,null,XmlErrors.UnexpectedTokenFound),
                    new ValidatorStateDestination(XmlNodeType.AttributeName,null,XmlErrors.UnexpectedTokenFound),
                    new ValidatorStateDestination(XmlNodeType.AttributeValue,null,XmlErrors.UnexpectedTokenFound),
                    new ValidatorStateDestination(XmlNodeType.Comment,null,XmlErrors.UnexpectedTokenFound),
                    new ValidatorStateDestination(XmlNodeType.EndElement,null,XmlErrors.UnexpectedTokenFound),
                    new ValidatorStateDestination(XmlNodeType.EndTagToken,null,XmlErrors.UnexpectedTokenFound),
                    new ValidatorStateDestination(XmlNodeType.ProcessingInstructionEnd,null,XmlErrors.UnexpectedTokenFound),
                    new ValidatorStateDestination(XmlNodeType.ProcessingInstructionStart,null,XmlErrors.UnexpectedTokenFound),
                    new ValidatorStateDestination(XmlNodeType.StartElement,null,XmlErrors.UnexpectedTokenFound),
                    new ValidatorStateDestination(XmlNodeType.Text,null,XmlErrors.UnexpectedTokenFound),
                    new ValidatorStateDestination(XmlNodeType.WhiteSpaces,null,XmlErrors.UnexpectedTokenFound)
                }, new ValidatorStateGroup("ProcessingInstruction")
                       {
                           new ValidatorState("Start")
                               {
                                   // Inside a processing instruction, attributes cycle from Name
                                   // to Equals and, on a value, back to this state. A
                                   // ProcessingInstructionEnd returns to the root /Start. A stray
                                   // start tag or text is reported and also leaves for /Start.
                                   new ValidatorStateDestination(XmlNodeType.WhiteSpaces),
                                   new ValidatorStateDestination(XmlNodeType.AttributeName,"/ProcessingInstruction/Attribute/Name"),
                                   new ValidatorStateDestination(XmlNodeType.AttributeValue,"/ProcessingInstruction/Attribute/Name",XmlErrors.ExpectedAttributeName, false),
                                   new ValidatorStateDestination(XmlNodeType.AttributeEqualsToken,null,XmlErrors.InvalidEqualsInTag),
                                   new ValidatorStateDestination(XmlNodeType.ProcessingInstructionEnd,"/Start"),
                                   new ValidatorStateDestination(XmlNodeType.StartElement,"/Start",XmlErrors.FoundStartTagInsteadOfValue, false),
                                   new ValidatorStateDestination(XmlNodeType.Text,"/Start",XmlErrors.FoundTextInsteadOfProcessingInstructionEnd, false)
                               },
                        new ValidatorStateGroup("Attribute")
                        {
                            new ValidatorState("Name")
                            {
                                // After an attribute name, only an equals sign moves forward. A
                                // second name or a bare value is reported and the parser keeps
                                // waiting in this state.
                                new ValidatorStateDestination(XmlNodeType.AttributeName,null,XmlErrors.ExpectedAttributeValue),
                                new ValidatorStateDestination(XmlNodeType.AttributeEqualsToken,"/ProcessingInstruction/Attribute/Equals"),
                                new ValidatorStateDestination(XmlNodeType.AttributeValue,"/ProcessingInstruction/Attribute/Name",XmlErrors.EqualsExpectedBeforeAttributeValue),
                                new ValidatorStateDestination(XmlNodeType.ProcessingInstructionStart,"/Start",XmlErrors.FoundUnexpectedProcessingInstruction),
                                new ValidatorStateDestination(XmlNodeType.ProcessingInstructionEnd,"/ProcessingInstruction/Start",XmlErrors.FoundEndProcessingInstructionInsteadOfValue, false),
                                new ValidatorStateDestination(XmlNodeType.EndElement,"/ProcessingInstruction/Start",XmlErrors.FoundEndTagInsteadOfValue, false),
                                new ValidatorStateDestination(XmlNodeType.StartElement,"/Start",XmlErrors.FoundStartTagInsteadOfValue, false),
                                new ValidatorStateDestination(XmlNodeType.Comment,"/Start",XmlErrors.FoundCommentInsteadOfValue, false),
                                new ValidatorStateDestination(XmlNodeType.WhiteSpaces)
                            },
                            new ValidatorState("Equals")
                            {
                                new ValidatorStateDestination(XmlNodeType.AttributeEqualsToken,null,XmlErrors.FoundDoubleEquals),
                                new ValidatorStateDestination(XmlNodeType.AttributeName,"/ProcessingInstruction/Attribute/Name",XmlErrors.FoundAttributeNameInsteadOfValue),
                                new ValidatorStateDestination(XmlNodeType.AttributeValue,"/ProcessingInstruction/Start"),
                                new ValidatorStateDestination(XmlNodeType.EndTagToken,"/Node/Start",XmlErrors.FoundEndTagInsteadOfValue),
                                new ValidatorStateDestination(XmlNodeType.ProcessingInstructionStart,"/Node/Start",XmlErrors.FoundUnexpectedProcessingInstruction),
                                new ValidatorStateDestination(XmlNodeType.ProcessingInstructionEnd,"/ProcessingInstruction/Start",XmlErrors.FoundEndProcessingInstructionInsteadOfValue, false),
                                new ValidatorStateDestination(XmlNodeType.EndElement,"/ProcessingInstruction/Start",XmlErrors.FoundEndTagInsteadOfValue, false),
                                new ValidatorStateDestination(XmlNodeType.StartElement,"/Node/Start",XmlErrors.FoundStartTagInsteadOfValue),
                                new ValidatorStateDestination(XmlNodeType.Comment,"/Node/Start",XmlErrors.FoundCommentInsteadOfValue),
                                new ValidatorStateDestination(XmlNodeType.WhiteSpaces)
                            }
                        }
                           },
                new ValidatorStateGroup("Node")
                {
                    new ValidatorState("Start")
                        {
                            // Content between tags. Text, whitespace and comments stay here
                            // without error, a start tag enters OpenTag, an end tag enters EndTag,
                            // and a processing instruction enters the shared ProcessingInstruction
                            // group.
                            new ValidatorStateDestination(XmlNodeType.ProcessingInstructionStart,"/ProcessingInstruction/Start"),
                            new ValidatorStateDestination(XmlNodeType.StartElement,"/Node/OpenTag/Start"),
                            new ValidatorStateDestination(XmlNodeType.EndElement,"/Node/EndTag/Start"),
                            new ValidatorStateDestination(XmlNodeType.Comment),
                            new ValidatorStateDestination(XmlNodeType.WhiteSpaces),
                            new ValidatorStateDestination(XmlNodeType.Text)
                        },
                    new ValidatorStateGroup("OpenTag")
                    {
                        new ValidatorState("Start")
                           {
                               // Inside an open tag before its closing token. An EndTagToken
                               // returns to content; any other token that cannot appear in a tag
                               // is reported and leaves for /Node/Start.
                               new ValidatorStateDestination(XmlNodeType.WhiteSpaces),
                               new ValidatorStateDestination(XmlNodeType.AttributeName,"/Node/OpenTag/Attribute/Name"),
                               new ValidatorStateDestination(XmlNodeType.AttributeValue,"/Node/OpenTag/Attribute/Name",XmlErrors.ExpectedAttributeName, false),
                               new ValidatorStateDestination(XmlNodeType.AttributeEqualsToken,null,XmlErrors.InvalidEqualsInTag),
                               new ValidatorStateDestination(XmlNodeType.EndTagToken,"/Node/Start"),
                               new ValidatorStateDestination(XmlNodeType.StartElement,"/Node/Start",XmlErrors.NoError, false),
                               new ValidatorStateDestination(XmlNodeType.ProcessingInstructionStart,"/Node/Start",XmlErrors.FoundUnexpectedProcessingInstruction, false),
                               new ValidatorStateDestination(XmlNodeType.ProcessingInstructionEnd,"/Node/Start",XmlErrors.FoundUnexpectedEndProcessingInstruction, false),
                               new ValidatorStateDestination(XmlNodeType.Comment,"/Node/Start",XmlErrors.StartElementWasNotClosed, false),
                               new ValidatorStateDestination(XmlNodeType.EndElement,"/Node/Start",XmlErrors.StartElementWasNotClosed, false),
                               new ValidatorStateDestination(XmlNodeType.Text,"/Node/Start",XmlErrors.UnexpectedTokenFound, false)
                           },
                        new ValidatorStateGroup("Attribute")
                        {
                            new ValidatorState("Name")
                            {
                                // Mirrors the processing-instruction attribute states, except that
                                // a value in Equals returns to /Node/OpenTag/Start so further
                                // attributes can follow.
                                new ValidatorStateDestination(XmlNodeType.AttributeName,null,XmlErrors.ExpectedAttributeValue),
                                new ValidatorStateDestination(XmlNodeType.AttributeEqualsToken,"/Node/OpenTag/Attribute/Equals"),
                                new ValidatorStateDestination(XmlNodeType.AttributeValue,"/Node/OpenTag/Attribute/Name",XmlErrors.EqualsExpectedBeforeAttributeValue),
                                new ValidatorStateDestination(XmlNodeType.EndTagToken,"/Node/OpenTag/Start",XmlErrors.FoundEndTagInsteadOfValue, false),
                                new ValidatorStateDestination(XmlNodeType.EndElement,"/Node/OpenTag/Start",XmlErrors.FoundEndTagInsteadOfValue, false),
                                new ValidatorStateDestination(XmlNodeType.StartElement,"/Node/Start",XmlErrors.FoundStartTagInsteadOfValue, false),
                                new ValidatorStateDestination(XmlNodeType.ProcessingInstructionStart,"/Node/Start", XmlErrors.FoundUnexpectedProcessingInstruction, false),
                                new ValidatorStateDestination(XmlNodeType.ProcessingInstructionEnd,"/Node/Start", XmlErrors.FoundUnexpectedEndProcessingInstruction, false),
                                new ValidatorStateDestination(XmlNodeType.Comment,"/Node/Start",XmlErrors.FoundCommentInsteadOfValue, false),
                                new ValidatorStateDestination(XmlNodeType.WhiteSpaces)
                            },
                            new ValidatorState("Equals")
                            {
                                new ValidatorStateDestination(XmlNodeType.AttributeEqualsToken,null,XmlErrors.FoundDoubleEquals),
                                new ValidatorStateDestination(XmlNodeType.AttributeName,"/Node/OpenTag/Attribute/Name",XmlErrors.FoundAttributeNameInsteadOfValue),
                                new ValidatorStateDestination(XmlNodeType.AttributeValue,"/Node/OpenTag/Start"),
                                new ValidatorStateDestination(XmlNodeType.EndTagToken,"/Node/Start",XmlErrors.FoundEndTagInsteadOfValue),
                                new ValidatorStateDestination(XmlNodeType.EndElement,"/Node/OpenTag/Start",XmlErrors.FoundEndTagInsteadOfValue, false),
                                new ValidatorStateDestination(XmlNodeType.StartElement,"/Node/Start",XmlErrors.FoundStartTagInsteadOfValue),
                                new ValidatorStateDestination(XmlNodeType.ProcessingInstructionStart,"/Node/Start", XmlErrors.FoundUnexpectedProcessingInstruction, false),
                                new ValidatorStateDestination(XmlNodeType.ProcessingInstructionEnd,"/Node/Start", XmlErrors.FoundUnexpectedEndProcessingInstruction, false),
                                new ValidatorStateDestination(XmlNodeType.Comment,"/Node/Start",XmlErrors.FoundCommentInsteadOfValue),
                                new ValidatorStateDestination(XmlNodeType.WhiteSpaces)
                            }
                        }
                    },
                    new ValidatorStateGroup("EndTag")
                    {
                       new ValidatorState("Start")
                           {
                               // Inside a closing tag only whitespace and the EndTagToken are
                               // expected. Text is reported but tolerated. A new start or end tag
                               // reports TagNotClosed and moves straight into that tag's state.
                               new ValidatorStateDestination(XmlNodeType.Text,null,XmlErrors.FoundTextInClosingTag),
                               new ValidatorStateDestination(XmlNodeType.WhiteSpaces),
                               new ValidatorStateDestination(XmlNodeType.EndTagToken,"/Node/Start"),
                               new ValidatorStateDestination(XmlNodeType.StartElement,"/Node/OpenTag/Start",XmlErrors.TagNotClosed),
                               new ValidatorStateDestination(XmlNodeType.EndElement,"/Node/EndTag/Start",XmlErrors.TagNotClosed),
                               new ValidatorStateDestination(XmlNodeType.ProcessingInstructionStart,"/Node/Start",XmlErrors.FoundUnexpectedProcessingInstruction,false),
                               new ValidatorStateDestination(XmlNodeType.ProcessingInstructionEnd,"/Node/Start",XmlErrors.FoundUnexpectedEndProcessingInstruction,false),
                               new ValidatorStateDestination(XmlNodeType.Comment,"/Node/Start",XmlErrors.TagNotClosed)
                           }
                    }
                }
            };

            // Resolves every destination path to an index and throws if one cannot be found, so a
            // bad path in the table fails at construction rather than during Parse.
            StateMachine.Build();
        }

       

        /// <summary>
        /// Holds the state of one parse: the current state-machine state, the stack of open
        /// elements and processing instructions, and the listener that receives errors and node
        /// events.
        /// </summary>
        private class LooseXmlParserWorker
        {
            #region Private Fields

            /// <summary>
            /// Frames for open elements and processing instructions, innermost on top. After each
            /// operation, currentOpenTag refers to the top frame, or is null when the stack is
            /// empty.
            /// </summary>
            private readonly Stack<ValidatorStackFrame> validatorOpenTags = new Stack<ValidatorStackFrame>();

            private ValidatorState        state;
            private readonly IXmlValidatorListener listener;
            /// <summary>
            /// Cached null check that guards the listener calls in OnNode and most error reports.
            /// </summary>
            private readonly bool     hasListener;
            private readonly ValidatorStateGroup stateMachine;

            /// <summary>
            /// Shortcut to the top frame; the stack handlers read it to decide which tag an error
            /// concerns.
            /// </summary>
            private ValidatorStackFrame currentOpenTag;

            #endregion

            #region Constructors

            public LooseXmlParserWorker(LooseXmlParser validator, IXmlValidatorListener listener)
            {
                // Index 0 is the root Start state, because Build numbers the root's own states
                // first.
                state       = validator.StateMachine[0];
                this.listener = listener;
                hasListener = listener != null;
                stateMachine = validator.StateMachine;
            }

            #endregion

            #region Node parsing entry point

            public void OnNode(XmlParserNode node)
            {
                ValidatorStateDestination destination;
                // When a destination does not advance the token, the lookup runs again with the
                // same node in the new state. One token can therefore cause several transitions
                // and several error reports before it is consumed.
                do
                {
                    // A node type missing from the current state falls back to ErrorState's table,
                    // which reports UnexpectedTokenFound and moves the parser into ErrorState.
                    destination = state[node.NodeType] ?? stateMachine[1][node.NodeType];

                    // Reached only for a node type listed neither in the current state nor in
                    // ErrorState.
                    if (destination == null)
                        throw new NotSupportedException();

                    // The error is reported against the current token before the state changes, so
                    // it carries this token's span.
                    if (destination.IsError && hasListener) listener.OnError(CreateError(node, destination.ErrorCode));

                    // DestinationIndex was filled in by Build from the destination's path.
                    state = stateMachine[destination.DestinationIndex];
                }
                while (destination.AdvanceToken == false);

                // Stack bookkeeping runs for every consumed node, whatever transitions occurred.
                // Its errors reach the listener before the node's own event.
                ProcessNode(node);

                // Forwards the node to the listener method for its type; a type without a case
                // here gets no callback.
                if (hasListener) switch (node.NodeType)
                                 {
                                     case XmlNodeType.ProcessingInstructionStart:
                                         listener.OnProcessingInstructionStart(node);
                                         break;
                                     case XmlNodeType.ProcessingInstructionEnd:
                                         listener.OnProcessingInstructionEnd(node);
                                         break;
                                     case XmlNodeType.StartElement:
                                         listener.OnStartElement(node);
                                         break;
                                     case XmlNodeType.EndElement:
                                         listener.OnEndElement(node);
                                         break;
                                     case XmlNodeType.EndTagToken:
                                         listener.OnEndTagToken(node);
                                         break;
                                     case XmlNodeType.AttributeName:
                                         listener.OnAttributeName(node);
                                         break;
                                     case XmlNodeType.AttributeValue:
                                         listener.OnAttributeValue(node);
                                         break;
                                     case XmlNodeType.AttributeEqualsToken:
                                         listener.OnAttributeEqualsToken(node);
                                         break;
                                     case XmlNodeType.Text:
                                         listener.OnText(node);
                                         break;
                                     case XmlNodeType.WhiteSpaces:
                                         listener.OnWhiteSpaces(node);
                                         break;
                                     case XmlNodeType.Comment:
                                         listener.OnComment(node);
                                         break;
                                 }
            }

            #region Utility functions

            /// <summary>
            /// Copies the node's name, value and span so the error points at the token that
            /// triggered it.
            /// </summary>
            private static XmlError CreateError(XmlParserNode node, string errorCode)
            {
                return new XmlError
                           {
                               NodeName = node.NodeName,
                               NodeValue = node.Value,
                               EndColumn = node.EndColumn,
                               EndLine = node.EndLine,
                               StartColumn = node.StartColumn,
                               StartLine = node.StartLine,
                               ErrorCode = errorCode
                           };
            }

            /// <summary>
            /// Same fields as the node overload, but taken from a stack frame. Used when the error
            /// concerns an earlier, still open tag rather than the current token.
            /// </summary>
            private static XmlError CreateError(ValidatorStackFrame stackFrame, string errorCode)
            {
                return new XmlError
                           {
                               NodeName = stackFrame.NodeName,
                               NodeValue = stackFrame.Value,
                               EndColumn = stackFrame.EndColumn,
                               EndLine = stackFrame.EndLine,
                               StartColumn = stackFrame.StartColumn,
                               StartLine = stackFrame.StartLine,
                               ErrorCode = errorCode
                           };
            }

            #endregion

            #region Node Processing

            /// <summary>
            /// Only structural tokens touch the stack; attributes, text, whitespace and comments
            /// have no effect here.
            /// </summary>
            private void ProcessNode(XmlParserNode node)
            {
                switch (node.NodeType)
                {
                    case XmlNodeType.StartElement:
                        ProcessStartElement(node);
                        break;
                    case XmlNodeType.EndElement:
                        ProcessEndElement(node);
                        break;
                    case XmlNodeType.EndTagToken:
                        ProcessEndTagToken(node);
                        break;
                    case XmlNodeType.ProcessingInstructionStart:
                        ProcessProcessingInstructionStart(node);
                        break;
                    case XmlNodeType.ProcessingInstructionEnd:
                        // An end of processing instruction with nothing open is reported here, so
                        // ProcessProcessingInstructionEnd is only reached with a non-null top
                        // frame.
                        if (currentOpenTag == null)
                        {
                            if (hasListener) listener.OnError(CreateError(node, XmlErrors.FoundUnexpectedEndProcessingInstruction));
                            break;
                        }
                        ProcessProcessingInstructionEnd();
                        break;
                }
            }

            private void ProcessProcessingInstructionEnd()
            {
                // If the top frame is an element rather than a processing instruction, the error
                // is reported against that element and the frame is popped anyway. Example: for
                // <?p <a ?>, the frame for a is popped and the frame for p stays open.
                if (currentOpenTag == null || currentOpenTag.NodeType != XmlNodeType.ProcessingInstructionStart)
                    listener.OnError(CreateError(currentOpenTag, XmlErrors.FoundUnexpectedEndProcessingInstruction));

                validatorOpenTags.Pop();
                currentOpenTag = validatorOpenTags.Count == 0 ? null : validatorOpenTags.Peek();
            }

            private void ProcessProcessingInstructionStart(XmlParserNode node)
            {
                // An unnamed processing instruction is reported but still pushed, so its end token
                // has a frame to pop.
                if (node.NodeName.IsNullOrEmpty()) listener.OnError(CreateError(node, XmlErrors.ProcessingInstructionNameExpected));

                // IsTagClosed starts false. ProcessEndTagToken sets it when an EndTagToken arrives
                // while this is the top frame.
                validatorOpenTags.Push(currentOpenTag = new ValidatorStackFrame {IsTagClosed = false, Node = node, TagName = node.NodeName});
            }

            private void ProcessEndTagToken(XmlParserNode node)
            {
                // Marks the top frame's opening tag as finished, so later start or end elements do
                // not report TagNotClosed for it.
                if (currentOpenTag != null) currentOpenTag.IsTagClosed = true;

                // A self-closing tag has no end element to come, so its frame is popped now.
                if (node.IsEmptyTag)
                {
                    validatorOpenTags.Pop();
                    // FirstOrDefault on a Stack enumerates from the top, so this yields the new
                    // top frame or null, the same result as the Peek checks elsewhere.
                    currentOpenTag = validatorOpenTags.FirstOrDefault();
                }
            }

            private void ProcessEndElement(XmlParserNode node)
            {
                // An end element arriving before the current tag's EndTagToken means that tag's
                // opening tag was left unfinished.
                if (currentOpenTag != null && currentOpenTag.IsTagClosed == false && hasListener) listener.OnError(CreateError(currentOpenTag, XmlErrors.TagNotClosed));

                if (currentOpenTag != null)
                {
                    // Unwinds to the nearest frame with the same name, using case-sensitive
                    // ordinal string equality, and reports each skipped frame. Example: with a
                    // then b open, </a> pops b with ElementNotClosed and then pops a normally.
                    // With </c> instead, both are popped with errors and UnexpectedClosingTag
                    // follows.
                    while (currentOpenTag != null && currentOpenTag.TagName != node.NodeName)
                    {
                        validatorOpenTags.Pop();
                        // currentOpenTag still refers to the frame just popped, so the error names
                        // the skipped element.
                        listener.OnError(CreateError(currentOpenTag, XmlErrors.ElementNotClosed));

                        currentOpenTag = validatorOpenTags.Count == 0 ? null : validatorOpenTags.Peek();
                    }

                    // No frame matched, so the whole stack has been emptied and the closing tag
                    // itself is reported.
                    if (currentOpenTag == null)
                    {
                        // ERROR
                        if (hasListener) listener.OnError(CreateError(node, XmlErrors.UnexpectedClosingTag));
                    }
                    else
                    {
                        // Pops the matching frame, closing the element.
                        validatorOpenTags.Pop();
                        currentOpenTag = validatorOpenTags.Count == 0 ? null : validatorOpenTags.Peek();
                    }
                }
                else
                {
                    // A closing tag with nothing open at all.
                    if (hasListener) listener.OnError(CreateError(node, XmlErrors.UnexpectedClosingTag));
                }
            }

            private void ProcessStartElement(XmlParserNode node)
            {
                // The previous start tag had no EndTagToken before this one began, as in <a <b>,
                // so a is reported. It stays on the stack as b's parent.
                if (currentOpenTag != null && currentOpenTag.IsTagClosed == false && hasListener) listener.OnError(CreateError(currentOpenTag, XmlErrors.TagNotClosed));

                // The assignment inside Push keeps currentOpenTag equal to the new top frame.
                validatorOpenTags.Push(currentOpenTag = new ValidatorStackFrame {IsTagClosed = false, Node = node, TagName = node.NodeName});

                // Reported after the push and against the new frame, so the nameless element is
                // still tracked for its end tag.
                if (node.NodeName.IsNullOrEmpty()) listener.OnError(CreateError(currentOpenTag, XmlErrors.TagNameExpected));
            }

            /// <summary>
            /// Only the innermost open frame is reported; outer frames still on the stack get no
            /// error of their own.
            /// </summary>
            internal void Finish()
            {
                if (currentOpenTag != null && validatorOpenTags.Count != 0)
                    listener.OnError(CreateError(currentOpenTag, XmlErrors.UnexpectedEndOfFileFound));
            }

            #endregion

            #endregion

            /// <summary>
            /// Snapshot of the token that opened an element or processing instruction, kept after
            /// the token has moved on, plus whether its opening tag was finished.
            /// </summary>
            private class ValidatorStackFrame
            {
                #region Instance Fields

                #region Node FIelds

                #region Data

                public bool IsTagClosed { get; set; }
                /// <summary>
                /// Compared against end element names to find the matching frame.
                /// </summary>
                public string TagName  { get; set; }

                #endregion

                public int StartLine { get; private set; }
                public int StartColumn { get; private set; }
                public int EndLine { get; private set; }
                public int EndColumn { get; private set; }

                public string Value { get; private set; }
                public string NodeName { get; private set; }
                /// <summary>
                /// Lets ProcessProcessingInstructionEnd tell processing-instruction frames from
                /// element frames.
                /// </summary>
                public XmlNodeType NodeType { get; private set; }

                #endregion

                #region Properties

                /// <summary>
                /// Write-only. Assigning a node copies its span, value, name and type into the
                /// frame, and the node itself is not stored.
                /// </summary>
                public XmlParserNode Node
                {
                    set
                    {
                        StartLine = value.StartLine;
                        StartColumn = value.StartColumn;
                        EndLine = value.EndLine;
                        EndColumn = value.EndColumn;
                        Value = value.Value;
                        NodeName = value.NodeName;
                        NodeType = value.NodeType;
                    }
                }

                #endregion

                #region Object Members

                /// <summary>
                /// Formats as the tag name followed by the closed flag, for example a Closed:False.
                /// </summary>
                public override string ToString()
                {
                    return TagName + " Closed:" + IsTagClosed;
                }

                #endregion

                #endregion
            }
        }
    }

    /// <summary>
    /// A named, nestable container of states. Implementing IEnumerable alongside the Add overloads
    /// is what lets the parser build its table with collection initializers. Enumeration yields the
    /// flattened states and only works after Build.
    /// </summary>
    public class StateGroup<TState, TStateDestination> : IEnumerable<object>, IStateMachine<TState>
        where TState : State<TStateDestination>
        where TStateDestination : StateDestination
    {
        #region Private Fields

        /// <summary>
        /// Subgroups in the order added; they are registered after this group's own states.
        /// </summary>
        private List<StateGroup<TState, TStateDestination>>    groups      = new List<StateGroup<TState, TStateDestination>>();
        /// <summary>
        /// This group's own states in the order added; that order fixes their indexes.
        /// </summary>
        private List<TState> addedStates = new List<TState>();
        /// <summary>
        /// Null until Build, then returned by the indexer, AllStates and enumeration.
        /// </summary>
        private TState[] finalStates;

        #endregion

        #region Constructors

        /// <summary>
        /// A null name is used for the root, so its states get paths like /Start.
        /// </summary>
        public StateGroup(string name = null)
        {
            Name = name;
        }

        #endregion

        #region Data Methods

        public void Add(StateGroup<TState, TStateDestination> group)
        {
            groups.Add(group);
        }

        public void Add(TState state)
        {
            addedStates.Add(state);
        }

        #endregion

        public string Name { get; set; }
        public string FullName { get; private set; }

        /// <summary>
        /// Depth-first: appends this group's states to the list, then recurses into each subgroup
        /// with this group's full name as the parent.
        /// </summary>
        public void RegisterGroup(IList<TState> states, string parentName)
        {
            states = states.AssertParameterNotNull("states");

            // With a null parent the full name is just Name, and a null Name concatenates as
            // empty, so the unnamed root yields an empty prefix.
            string fullName = (FullName = (parentName == null ? "" : parentName + "/") + Name);

            foreach (TState state in addedStates)
            {
                state.FreezeState();
                // Example: state Name in group Attribute under OpenTag under Node gets
                // /Node/OpenTag/Attribute/Name.
                state.FullName = fullName + "/" + state.Name;
                states.Add(state);
            }

            foreach (StateGroup<TState, TStateDestination> group in groups)
                group.RegisterGroup(states, fullName);
        }

        #region IEnumerable<State> Members

        public IEnumerable<TState> AllStates
        {
            get { return finalStates; }
        }

        /// <summary>
        /// Indexes the flattened order produced by Build; before Build, finalStates is null and
        /// this throws.
        /// </summary>
        public TState this[int index]
        {
            get { return finalStates[index]; }
        }

        public void Build()
        {
            // Build runs once; later calls keep the first result, even if states or groups were
            // added since.
            if (finalStates != null) return;

            var stateList = new List<TState>();
            RegisterGroup(stateList, Name);

            // Maps each full name to its position. ToDictionary throws on a duplicate key, so two
            // states with the same path fail the build.
            Dictionary<string, int> stateForNames = stateList.Select((s, i) => new {s.FullName, Index = i}).ToDictionary(s => s.FullName, s => s.Index);

            foreach (var stateDestination in stateList.SelectMany(s => s.Destinations, (s, d) => new {State = s, Destination = d}))
            {
                int destinationIndex;
                // A null destination name resolves to the owning state's own full name, which
                // makes the destination a self-loop.
                if (stateForNames.TryGetValue(stateDestination.Destination.DestinationName ?? stateDestination.State.FullName, out destinationIndex))
                    stateDestination.Destination.DestinationIndex = destinationIndex;
                else
                    throw new StateDestinationNotFoundException(ErrorMessages.StateDestinationNotFound.FormatStr(stateDestination.Destination.DestinationName, stateDestination.State.FullName));
            }

            // Assigned last, so a Build that throws leaves finalStates null and a later call runs
            // the build again.
            finalStates = stateList.ToArray();
        }

        /// <summary>
        /// Delegates to AllStates, so it needs Build to have run first.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return AllStates.GetEnumerator();
        }

        /// <summary>
        /// Same as the non-generic enumerator, which also needs Build to have run first.
        /// </summary>
        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            return AllStates.GetEnumerator();
        }

        #endregion
    }
}
