using System.Linq;
using System.Xml;
using System.Diagnostics.Contracts;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser.XmlParser
{
	/// <summary>
	/// A variation of the replaceble part of the FSM, that uses char type based destinations rather than a switch statement for a more generic and performant way to spawn destinations from a source.
	/// </summary>
	public class TokenizerStateGroup : StateGroup<TokenizerState, TokenizerStateDestination>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TokenizerStateGroup"/> class.
		/// </summary>
		/// <param name="name">The name of the group state.</param>
		public TokenizerStateGroup ( string name = null )
			: base( name )
		{

		}
	}

	/// <summary>
	/// The atomic state of a <see cref="TokenizerStateGroup"/>.
	/// </summary>
	public class TokenizerState : State<TokenizerStateDestination>
	{
		/// <summary>
		/// Characters below this value (0 to 254) are resolved through a lookup table built when
		/// the state is frozen. Character 255 and above are resolved by a linear scan of the
		/// destinations.
		/// </summary>
		private const int MaxCachedStates = 255;
		private XmlNodeType? defaultProducedNode;
		private int? defaultAdvanceBy;
		/// <summary>
		/// Filled only by FreezeState. Until then it is null, so the indexer must not be used on a
		/// state that has not been frozen.
		/// </summary>
		private TokenizerStateDestination[] CachedDestinations;

		/// <summary>
		/// Initializes a new instance of the <see cref="TokenizerState"/> class.
		/// </summary>
		/// <param name="name">The destination name.</param>
		/// <param name="defaultProducedNode">The default <see cref="XmlNodeType"/> for destinations that have a destination state but doesn't specify the node type that the transition to them produces.</param>
		/// <param name="defaultAdvanceBy">The default <see cref="StateDestination.AdvanceBy"/> for destinations that don't have this property specified.</param>
		public TokenizerState ( string name, XmlNodeType? defaultProducedNode = null, int ? defaultAdvanceBy = null )
			: base( name )
		{
			// Applied in Add only to destinations that leave the node type unset, so an explicit
			// node type on a destination always takes precedence.
			this.defaultProducedNode = defaultProducedNode;
			// Applied in Add only to destinations without their own advance count.
			this.defaultAdvanceBy = defaultAdvanceBy;
		}

		/// <summary>
		/// Adds a destination to this state that is reached when the input char has the specified <see cref="XmlCharacterTypes"/> on its value.
		/// </summary>
		/// <param name="type">The character type.</param>
		/// <param name="destinationStateName">The destination's name.</param>
		/// <param name="nodeType">the produced <see cref="XmlNodeType"/>.</param>
		/// <param name="advanceBy">inidcates by how many characters the current state automaton of the <see cref="ScmlChildsTokenizer"/> object should advance upon reaching that destination.</param>
		public void Add ( XmlCharacterTypes type,string destinationStateName = null, XmlNodeType? nodeType = null, int? advanceBy = null )
		{
			Add(new TokenizerStateDestination( destinationStateName, type, null, advanceBy, nodeType ));
		}

		/// <summary>
		/// Adds a destination to this state that is reached when the input char is exactly equals to the <paramref name="singleChar"/>.
		/// </summary>
		/// <param name="singleChar">The character</param>
		/// <param name="destinationStateName">The destination's name.</param>
		/// <param name="nodeType">the produced <see cref="XmlNodeType"/>.</param>
		/// <param name="advanceBy">inidcates by how many characters the current state automaton of the <see cref="ScmlChildsTokenizer"/> object should advance upon reaching that destination.</param>
		public void Add ( char singleChar, string destinationStateName = null, XmlNodeType? nodeType = null, int? advanceBy = null )
		{
			Add( new TokenizerStateDestination( destinationStateName, null, new char [] { singleChar }, advanceBy, nodeType ) );
		}

		/// <summary>
		/// Adds a destination to this state that is reached when the input char is has the specifed <see cref="XmlCharacterTypes"/> on its value and that char is exactly equals to the <paramref name="singleChar"/>.
		/// </summary>
		/// <param name="type">The character type.</param>
		/// <param name="singleChar">The character</param>
		/// <param name="destinationStateName">The destination's name.</param>
		/// <param name="nodeType">the produced <see cref="XmlNodeType"/>.</param>
		/// <param name="advanceBy">inidcates by how many characters the current state automaton of the <see cref="ScmlChildsTokenizer"/> object should advance upon reaching that destination.</param>
		public void Add ( XmlCharacterTypes type, char singleChar, string destinationStateName = null, XmlNodeType? nodeType = null, int? advanceBy = null )
		{
			Add( new TokenizerStateDestination( destinationStateName, type, new char [] { singleChar }, advanceBy, nodeType ) );
		}

		/// <summary>
		/// Adds a destination to this state that is reached when the input char exactly equals to any char in the <paramref name="chars"/> array.
		/// </summary>
		/// <param name="chars">A character</param>
		/// <param name="destinationStateName">The destination's name.</param>
		/// <param name="nodeType">the produced <see cref="XmlNodeType"/>.</param>
		/// <param name="advanceBy">inidcates by how many characters the current state automaton of the <see cref="ScmlChildsTokenizer"/> object should advance upon reaching that destination.</param>
		public void Add ( char [] chars, string destinationStateName = null, XmlNodeType? nodeType = null, int? advanceBy = null )
		{
			Add( new TokenizerStateDestination( destinationStateName, null, chars, advanceBy, nodeType ) );
		}

#pragma warning disable 1591
		public override void Add ( TokenizerStateDestination destination )
#pragma warning restore 1591
		{
			destination = destination.AssertParameterNotNull( "destination" );
			// The default node type applies only to destinations that name a target state. A
			// destination with a null name keeps producing no node, even when a default exists.
			if (!destination.MustProduceNode && destination.DestinationName != null && defaultProducedNode.HasValue) {
				destination.ProduceNode = defaultProducedNode.Value;
				destination.MustProduceNode = true;
			}
			if (defaultAdvanceBy.HasValue && !destination.HasAdvanceBy) {
				destination.AdvanceBy = defaultAdvanceBy.Value;
			}
			// Defaults are written into the destination before it is stored, so later changes to
			// the defaults cannot affect it. The defaults are set only by the constructor.
			base.Add( destination );
		}


		internal override void FreezeState ()
		{
			// The base freeze runs first because the table below is built from destinationsArray.
			base.FreezeState();
			CachedDestinations = new TokenizerStateDestination[MaxCachedStates];
			// Every cached character is checked against the destinations in the order they were
			// added, and the first match wins. For example, if a letter-type destination was added
			// before one for 'a', then 'a' maps to the letter destination.
			for (char i = '\0'; i < CachedDestinations.Length; i++) {
				for (int j = 0; j < destinationsArray.Length; j++) {
					TokenizerStateDestination tokenizerStateDestination = destinationsArray [j];
					// Within a single destination, the character type is tested before the
					// explicit characters. Either one matching is enough to cache it.
					if (tokenizerStateDestination.CharType != null && (((char)i).Is(tokenizerStateDestination.CharType.Value))) {

						CachedDestinations [(int)i] = tokenizerStateDestination;
						break;

					} else if (tokenizerStateDestination.Chars != null && tokenizerStateDestination.Chars.Contains( i )) {
						CachedDestinations [(int)i] = tokenizerStateDestination;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Gets the <see cref="TokenizerStateDestination"/> to be followed based upon the specified <paramref name="character"/>.
		/// </summary>
		/// <value>
		/// The state destination.
		/// </value>
		/// <param name="character">The next input character.</param>
		public TokenizerStateDestination this [ char character ]
		{

			get {
				TokenizerStateDestination tokenizerStateDestination;
				// In the cached range the table is the only source. A character with no entry
				// falls through to the exception without scanning the destinations.
				if (character < MaxCachedStates) {
					tokenizerStateDestination = CachedDestinations [character];
					if (tokenizerStateDestination != null)
						return tokenizerStateDestination;
				} else {
					// Above the cached range, destinations are again checked in the order they
					// were added. Here a destination's explicit characters are tested before its
					// character type.
					for (int i = 0; i < destinationsArray.Length; i++) {
						tokenizerStateDestination = destinationsArray [i];
						if (tokenizerStateDestination.Chars != null) {
							if (tokenizerStateDestination.Chars.Contains( character )) {
								return tokenizerStateDestination;
							}
						}
						if (tokenizerStateDestination.CharType.HasValue) {
							if (character.Is( tokenizerStateDestination.CharType.Value )) {
								return tokenizerStateDestination;
							}
						}
					}
				}
				// Reached when no destination accepts the character. Every state needs a
				// destination for each character it can receive.
				throw new System.NotSupportedException();
			}
		}
	}

}
