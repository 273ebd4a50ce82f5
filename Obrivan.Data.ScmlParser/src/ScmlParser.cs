/*
 * Turns XML-like text into an ScmlDocument tree of elements, attributes and processing
 * instructions by handling the callbacks LooseXmlParser raises while it scans. Each
 * ScmlParser.Parse call creates a fresh ScmlParserWorker, which keeps a linked stack of (object,
 * state) frames. It pushes on start tags, attribute names and processing instructions, and pops on
 * their closing tokens. Every token is recorded on the object on top and, on request, in a
 * per-line list. Errors from the XML layer and from SCML structure checks go into one list
 * returned with the tree. All Parse calls share the one LooseXmlParser until ClearCachedParserData
 * replaces it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrivan.Data.ScmlParser.Scml;
using Obrivan.Data.ScmlParser.XmlParser;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser
{
  public class ScmlParser
  {
    private LooseXmlParser xmlParser;

    public ScmlParser(ITokenizer tokenizer = null)
    {
      xmlParser = new LooseXmlParser(tokenizer);
    }

    /// <summary>
    /// Replaces the LooseXmlParser that every later Parse call on this instance will use, dropping
    /// whatever it kept from earlier documents.
    /// </summary>
    public void ClearCachedParserData(ITokenizer tokenizer = null)
    {
      xmlParser = new LooseXmlParser(tokenizer);
    }

    public ScmlParserResult Parse(TextReader textReader, bool extractLines)
    {
      // A new worker per call, so stack, tree, tokens and errors never carry over between
      // documents.
      var doc = new ScmlParserWorker(this, extractLines);

      doc.Result.RootElement = doc.Parse(textReader);

      if (extractLines)
      {
        // The root element gets the per-line token list built during parsing, where the index is
        // the line number and the slot holds the first token that started on that line.
        doc.Result.RootElement._Lines = doc.Result.TextTokens;
      }
      return doc.Result;
    }

    /// <summary>
    /// Receives LooseXmlParser callbacks in document order and builds the tree. Each callback first
    /// brings the frame stack into the state it expects, then attaches its tokens to the object
    /// that ends up on top.
    /// </summary>
    private class ScmlParserWorker : IXmlValidatorListener
    {
      /// <summary>
      /// Top frame of the stack, or null once the head frame itself has been popped. currentObject
      /// and currentState below always mirror it.
      /// </summary>
      private WorkerStateItem CurrentStateItem;
      /// <summary>
      /// Bottom frame, created with the document. Frames above the top are kept linked and reused
      /// by the next push instead of being reallocated.
      /// </summary>
      private readonly WorkerStateItem HeadStateItem;

      private readonly ScmlParser parent;
      private ScmlObject currentObject;

      private WorkerState currentState;

      private readonly ScmlDocument rootNode;
      private readonly bool extractLinesLists;


      private void PushObject(ScmlObject o, WorkerState state)
      {
        o.IfIs<ScmlElement, ScmlDocument>(a => a.Document = rootNode, null);

        // Chooses the frame after the current top, so a frame left behind by an earlier pop is
        // overwritten rather than a new one allocated; the chain only grows to the deepest nesting
        // reached.
        var nextState = CurrentStateItem;
        if (nextState == null)
        {
          // After the head frame has been popped, the next push writes over the head frame itself.
          nextState = HeadStateItem;
        }
        else
        {
          nextState = nextState.NextState;

          if (nextState == null)
          {
            //Push the next state
            nextState = new WorkerStateItem();
            // Links the new frame both ways so PopObject can walk back through PrevState.
            nextState.PrevState = CurrentStateItem;
            CurrentStateItem.NextState = nextState;
          }
          else
          {
            nextState = CurrentStateItem.NextState;
          }
        }

        // Updates the frame and the cached fields together so they cannot disagree.
        nextState.Object = currentObject = o;
        nextState.State = currentState = state;
        CurrentStateItem = nextState;
      }

      private class WorkerStateItem
      {
        public ScmlObject Object { get; set; }
        public WorkerState State { get; set; }
        public WorkerStateItem NextState { get; set; }
        public WorkerStateItem PrevState { get; set; }

        public override string ToString()
        {
          return State + " - " + Object.GetType().Name;
        }
      }

      /// <summary>
      /// Changes the state of the top frame in place without pushing; with no top frame it does
      /// nothing.
      /// </summary>
      private void ChangeState(WorkerState ws)
      {
        if (CurrentStateItem != null)
        {
          currentState = CurrentStateItem.State = ws;
        }
      }

      private void PopObject()
      {
        if (CurrentStateItem == null)
          return;

        // Only moves the top pointer; the popped frame stays linked through NextState for reuse.
        CurrentStateItem = CurrentStateItem.PrevState;

        if (CurrentStateItem != null)
        {
          currentObject = CurrentStateItem.Object;
          currentState = CurrentStateItem.State;
        }
        else
        {
          // Popping past the head leaves the document on top in body state, so later callbacks
          // still have a target.
          currentObject = rootNode;
          currentState = WorkerState.InTagBody;
        }
      }


      /// <summary>
      /// Attributes sit on the stack above their element; this pops until the element (or any other
      /// non-attribute object) is on top again.
      /// </summary>
      private void PopAllAttributes()
      {
        while (currentObject is ScmlAttribute)
          PopObject();
      }


      /// <summary>
      /// The state of the top frame. InTagBody is the only state in which a new element or
      /// processing instruction may be opened.
      /// </summary>
      private enum WorkerState
      {
        InStartTag,
        InEndTag,
        ExpectingAttributeValue,
        InTagBody,
        InProcessInstruction
      }

      public ScmlParserWorker(ScmlParser parent, bool extractLinesLists = false)
      {
        this.parent = parent;
        Errors = new List<ScmlParserError>();
        Result = new ScmlParserResult();
        Result.Errors = Errors;
        currentState = WorkerState.InTagBody;

        currentObject = rootNode = new ScmlDocument();

        this.extractLinesLists = extractLinesLists;

        // The head frame starts with the document in body state, matching the fields set above.
        CurrentStateItem =
          HeadStateItem =
          new WorkerStateItem {Object = currentObject, State = currentState};
      }


      /// <summary>
      /// Runs the XML scan, which drives every callback below, then checks the number of top-level
      /// children. The checks report at position zero because they concern the whole document.
      /// </summary>
      public ScmlDocument Parse(TextReader textReader)
      {
        parent.xmlParser.Parse(textReader, this);
        // Processing instructions stored in the document's ProcessingInstructions list are not
        // part of Children, so a document holding only a prolog still gets this error.
        if (!rootNode.Children.HasElements)
        {
          Errors.Add(
            new ScmlParserError
            {
              EndColumn = 0,
              EndLine = 0,
              StartColumn = 0,
              StartLine = 0,
              Object = rootNode,
              ErrorCode = ScmlErrorCodes.DocumentMustHaveRootNode
            });
        }

        // A document with more than one top-level child is reported under the
        // DocumentMustHaveAtLeastOneNode code.
        if (rootNode.Children.HasMoreTheOneElement)
        {
          Errors.Add(
            new ScmlParserError
            {
              EndColumn = 0,
              EndLine = 0,
              StartColumn = 0,
              StartLine = 0,
              Object = rootNode,
              ErrorCode = ScmlErrorCodes.DocumentMustHaveAtLeastOneNode
            });
        }

        return rootNode;
      }

      /// <summary>
      /// Handles an "=" token. If no attribute name came first, an unnamed attribute is created and
      /// pushed so the value that follows has an owner. Either way the object on top must be an
      /// ScmlElement, or the cast throws.
      /// </summary>
      void IXmlValidatorListener.OnAttributeEqualsToken(XmlParserNode n)
      {
        n = n.AssertParameterNotNull("n");
        var currentAttribute = currentObject as ScmlAttribute;
        if (currentAttribute == null)
        {
          var element = (ScmlElement) currentObject;
          element.Attributes.Add(currentAttribute = new ScmlAttribute() {Name = ""});
          PushObject(currentAttribute, WorkerState.ExpectingAttributeValue);
        }

        AddTextToken(ScmlTextTokenType.AttributeValueMark, "=", n.StartLine);
      }


      void IXmlValidatorListener.OnAttributeName(XmlParserNode n)
      {
        n = n.AssertParameterNotNull("n");
        // Closes any attribute still waiting for a value. Example: in <a x y="1">, x is popped
        // here with no value set before y is pushed.
        PopAllAttributes();
        ScmlAttribute attr = new ScmlAttribute() {Name = n.NodeName};
        ((ScmlElement) currentObject).Attributes.Add(attr);
        PushObject(attr, WorkerState.ExpectingAttributeValue);
        AddTextToken(ScmlTextTokenType.AttributeName, n.NodeName, n.StartLine);
      }

      /// <summary>
      /// Stores the unescaped value on the current attribute, creating an unnamed one if no name
      /// came first, then pops back to the element.
      /// </summary>
      void IXmlValidatorListener.OnAttributeValue(XmlParserNode n)
      {
        n = n.AssertParameterNotNull("n");
        var currentAttribute = currentObject as ScmlAttribute;

        //Fixing values
        var cleanValue = n.Value;
        // The stored value and the AttributeValue token both hold the unescaped text.
        cleanValue = XmlCharacterTypesData.UnescapeCharacters(cleanValue);

        if (currentAttribute == null)
        {
          var element = (ScmlElement) currentObject;
          element.Attributes.Add(currentAttribute = new ScmlAttribute() {Name = ""});
          PushObject(currentAttribute, WorkerState.ExpectingAttributeValue);

          // Re-reads the top of the stack, which after the push is the attribute just created.
          currentAttribute = currentObject as ScmlAttribute;
        }

        // The delimiter token is always written as a double quote, whichever quote character the
        // input used.
        if (n.HasOpenQuote)
        {
          AddTextToken(ScmlTextTokenType.AttributeValueDelimiter, "\"", n.StartLine);
        }
        AddTextToken(ScmlTextTokenType.AttributeValue, cleanValue, n.StartLine);
        if (n.HasCloseQuote)
        {
          AddTextToken(ScmlTextTokenType.AttributeValueDelimiter, "\"", n.EndLine);
        }
        else
        {
          // Tags must be terminated
          CreateError(ScmlErrorCodes.AttributeValueNotTerminatedProperly, null, null, n);
        }

        // The value is kept even when the closing quote is missing and an error was recorded.
        currentAttribute.Value = cleanValue;
        PopObject();
      }

      /// <summary>
      /// Attaches a token to the object on top. When line extraction is on, the token is also kept
      /// as the first token of its start line.
      /// </summary>
      private void AddTextToken(ScmlTextTokenType type, string value, int startLine)
      {
        if (currentObject == null)
          return;
        var tt = currentObject.AddTextToken(type, value);

        if (extractLinesLists)
        {
          //Added to lines
          while (Result.TextTokens.Count < startLine)
          {
            Result.TextTokens.Add(null);
          }

          if (Result.TextTokens.Count == startLine)
            Result.TextTokens.Add(tt);
        }
      }

      /// <summary>
      /// Comments become tokens of the object on top; no tree node is created for them.
      /// </summary>
      void IXmlValidatorListener.OnComment(XmlParserNode node)
      {
        node = node.AssertParameterNotNull("node");

        AddTextToken(ScmlTextTokenType.Comment, node.Value, node.StartLine);
      }

      /// <summary>
      /// Handles "&lt;/name". Any dangling attributes are popped, and the element's frame is
      /// switched to InEndTag without popping; the pop waits for the closing "&gt;" in
      /// OnEndTagToken. The name is recorded as a token only and is not compared with the element
      /// on top.
      /// </summary>
      void IXmlValidatorListener.OnEndElement(XmlParserNode n)
      {
        n = n.AssertParameterNotNull("n");
        if (currentState == WorkerState.ExpectingAttributeValue)
        {
          PopAllAttributes();
        }

        AddTextToken(ScmlTextTokenType.OpenTagMark, "<", n.StartLine);
        AddTextToken(ScmlTextTokenType.CloseTagMark, "/", n.StartLine);
        AddTextToken(ScmlTextTokenType.TagName, n.NodeName, n.StartLine);

        ChangeState(WorkerState.InEndTag);
      }

      /// <summary>
      /// Forwards an XML-layer error with its own position and code, attached to the object on top.
      /// </summary>
      void IXmlValidatorListener.OnError(XmlError err)
      {
        err = err.AssertParameterNotNull("err");
        CreateError(null, err, null, null);
      }

      /// <summary>
      /// errObject defaults to the object on top. The position comes from xmlError when one is
      /// given, and otherwise from parserNode. Every call in this class that passes no xmlError
      /// passes an errorCode.
      /// </summary>
      private void CreateError(string errorCode = null, XmlError xmlError = null, ScmlObject errObject = null,
        XmlParserNode parserNode = null)
      {
        if (errObject == null)
        {
          errObject = currentObject;
        }

        if (xmlError != null)
        {
          Errors.Add(
            new ScmlParserError
            {
              EndColumn = xmlError.EndColumn,
              EndLine = xmlError.EndLine,
              StartColumn = xmlError.StartColumn,
              StartLine = xmlError.StartLine,
              Object = errObject,
              ErrorCode = errorCode ?? xmlError.ErrorCode ?? XmlErrors.NoError
            });
        }
        else
        {
          Errors.Add(
            new ScmlParserError
            {
              EndColumn = parserNode.EndColumn,
              EndLine = parserNode.EndLine,
              StartColumn = parserNode.StartColumn,
              StartLine = parserNode.StartLine,
              Object = errObject,
              ErrorCode = errorCode ?? xmlError.ErrorCode ?? XmlErrors.NoError
            });
        }
      }

      /// <summary>
      /// Opens an element. While the start tag is open it is pushed in InStartTag so that attribute
      /// callbacks attach to it. If it is a property element (Parent.Property), it is checked
      /// against the enclosing element.
      /// </summary>
      void IXmlValidatorListener.OnStartElement(XmlParserNode n)
      {
        n = n.AssertParameterNotNull("n");

        //Unwind attributes
        while (currentState != WorkerState.InTagBody)
          PopObject();

        // After unwinding, the object on top is the prospective parent. A frame still in
        // InStartTag or InEndTag (its ">" never arrived) was popped above.
        var currentElement = currentObject as ScmlElement;
        var newElement = new ScmlElement(n.NodeName);

        int pointPos;
        // Example: inside <Button>, the name "Button.Content" gives IsPropertyElement true and
        // PropertyName "Content".
        if ((pointPos = n.NodeName.IndexOf('.')) != -1)
        {
          //If there is a point is a special stupid xml tag...
          var elName = newElement.TagName.Substring(0, pointPos);

          //The name of the element
          newElement.IsPropertyElement = true;
          // Only the first matching case among these three checks is reported. The element is
          // still built and attached whatever is reported.
          if (currentElement == null)
          {
            CreateError(ScmlErrorCodes.UnexpectedPropertyElement, null, newElement, n);
          }
          else if (currentElement.TagName != elName)
          {
            CreateError(ScmlErrorCodes.PropertyElementDoesNotMatchParent, null, newElement, n);
          }
          else if (n.NodeName.IndexOf('.', pointPos + 1) != -1)
          {
            // Example: "Grid.Row.Col" reports this error and still gets PropertyName "Row.Col".
            CreateError(ScmlErrorCodes.MalformedPropertyElementNode, null, newElement, n);
          }


          // Example: "Button." ends with the dot, so PropertyName is set to empty and an error is
          // recorded.
          if (pointPos == newElement.TagName.Length - 1)
          {
            newElement.PropertyName = "";
            CreateError(ScmlErrorCodes.PropertyElementPropertyNameMissing, null, newElement, n);
          }
          else
          {
            newElement.PropertyName = newElement.TagName.Substring(pointPos + 1);
          }
        }

        // If the object on top is not an ScmlElement, the new element is pushed but linked under
        // no parent.
        if (currentElement != null)
        {
          //We add it as a child if is not a root element...
          currentElement.Children.Add(newElement);
        }

        //Push the new value...
        PushObject(newElement, WorkerState.InStartTag);
        // Tokens are added after the push, so they belong to the new element.
        AddTextToken(ScmlTextTokenType.OpenTagMark, "<", n.StartLine);
        AddTextToken(ScmlTextTokenType.TagName, n.NodeName, n.StartLine);
      }

      void IXmlValidatorListener.OnEndTagToken(XmlParserNode n)
      {
        n = n.AssertParameterNotNull("n");

        // A ">" or "/>" ends any attribute still waiting for a value before the state is
        // inspected.
        PopAllAttributes();
        //In order to close an element we first must unwind the elements
        //If we are on the start tag (<StartTag ... >) then we just change to the body state, if is an empty tag, we must also unwind 
        //the element
        //If we on <aaa ... /> we just unwind the element.

        if (currentState == WorkerState.InStartTag)
        {
          // The token is the closing text ("&gt;" or "/&gt;"). Only "/&gt;" also closes the
          // element, since it has no body.
          AddTextToken(ScmlTextTokenType.EndTagMark, n.Value, n.StartLine);
          ChangeState(WorkerState.InTagBody);

          if (n.IsEmptyTag)
          {
            PopObject();
          }
        }
        else if (currentState == WorkerState.InEndTag)
        {
          // In the end-tag state the top should be the element being closed. If it is anything
          // else, the token is dropped and nothing is popped.
          var c = currentObject as ScmlElement;
          if (c == null)
            return;

          AddTextToken(ScmlTextTokenType.EndTagMark, n.Value, n.StartLine);
          PopObject();
        }
      }

      /// <summary>
      /// Text becomes a token of the object on top, with no tree node; whitespace below is handled
      /// the same way.
      /// </summary>
      void IXmlValidatorListener.OnText(XmlParserNode n)
      {
        n = n.AssertParameterNotNull("n");
        AddTextToken(ScmlTextTokenType.Text, n.Value, n.StartLine);
      }

      void IXmlValidatorListener.OnWhiteSpaces(XmlParserNode n)
      {
        n = n.AssertParameterNotNull("n");
        AddTextToken(ScmlTextTokenType.WhiteSpace, n.Value, n.StartLine);
      }

      /// <summary>
      /// The same list instance as Result.Errors, set in the constructor, so errors added here
      /// appear in the result.
      /// </summary>
      public IList<ScmlParserError> Errors { get; set; }

      public ScmlParserResult Result { get; set; }

      /// <summary>
      /// Opens a processing instruction. Before any top-level child it goes into the document's
      /// ProcessingInstructions list. Anywhere else it is recorded as an error and added as a
      /// child. It is then pushed so its tokens attach to it until OnProcessingInstructionEnd.
      /// </summary>
      void IXmlValidatorListener.OnProcessingInstructionStart(XmlParserNode node)
      {
        node = node.AssertParameterNotNull("node");

        // Closes open attributes and tags first, just as OnStartElement does.
        while (currentState != WorkerState.InTagBody)
          PopObject();


        var processInstruction = new ScmlProcessInstruction(node.NodeName);

        var currentElement = currentObject as ScmlElement;
        var currentDocument = currentObject as ScmlDocument;

        if (currentDocument != null)
        {
          if (currentDocument.Children.HasElements)
          {
            CreateError(ScmlErrorCodes.ProcessingInstructionsMustBeFirstInDocument, null, processInstruction, node);
            currentDocument.Children.Add(processInstruction);
          }
          else
          {
            currentDocument.ProcessingInstructions.Add(processInstruction);
          }
        }
        else
        {
          //Unspecified behaviour   
          CreateError(ScmlErrorCodes.UnexpectedProcessingInstructions, null, processInstruction, node);
          // Processing instructions inside an element are kept in that element's Children despite
          // the error.
          currentElement.Children.Add(processInstruction);
        }


        //Push the new value...
        PushObject(processInstruction, WorkerState.InProcessInstruction);
        AddTextToken(ScmlTextTokenType.OpenProcessInstructionMark, "<?", node.StartLine);
        AddTextToken(ScmlTextTokenType.ProcessInstructionTarget, node.NodeName, node.StartLine);
      }

      /// <summary>
      /// Closes a processing instruction with "?&gt;". The pop happens only when a processing
      /// instruction is on top; otherwise the token is ignored.
      /// </summary>
      void IXmlValidatorListener.OnProcessingInstructionEnd(XmlParserNode n)
      {
        n = n.AssertParameterNotNull("n");

        PopAllAttributes();

        if (currentState == WorkerState.InProcessInstruction)
        {
          AddTextToken(ScmlTextTokenType.EndProcessInstructionMark, n.Value, n.StartLine);
          ChangeState(WorkerState.InTagBody);
          PopObject();
        }
      }
    }
  }

  /// <summary>
  /// Returned by ScmlParser.Parse. RootElement is the document built by the worker, and Errors is
  /// the worker's list.
  /// </summary>
  public class ScmlParserResult
  {
    public ScmlParserResult()
    {
      TextTokens = new List<IScmlToken>();
    }

    public ScmlDocument RootElement { get; set; }
    public IEnumerable<ScmlParserError> Errors { get; set; }

    /// <summary>
    /// Filled only when Parse was called with extractLines. Indexed by line number, with null for
    /// lines on which no token started.
    /// </summary>
    public IList<IScmlToken> TextTokens { get; private set; }
  }

  /// <summary>
  /// One parse problem: the object it concerns, its start and end position, and a code string from
  /// ScmlErrorCodes or the XML layer. Document-level errors use zero for all four positions.
  /// </summary>
  public class ScmlParserError
  {
    public ScmlObject Object { get; set; }
    public int StartLine { get; set; }
    public int StartColumn { get; set; }
    public int EndLine { get; set; }
    public int EndColumn { get; set; }
    public string ErrorCode { get; set; }

    /// <summary>
    /// Puts the start line and column first, then the object's text, then the error code; Object
    /// must be set.
    /// </summary>
    public override string ToString()
    {
      return string.Format("({0},{1}) {3} - {2})", StartLine, StartColumn, ErrorCode, Object.ToString());
    }
  }
}
