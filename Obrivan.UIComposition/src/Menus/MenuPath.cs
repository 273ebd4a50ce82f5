/*
 * Keeps an ordered list of menu tokens, built by parsing slash-separated text or by joining other
 * paths, and turns it back into text in three forms. The parser reads each segment as a menu item
 * or a brace-wrapped group, with an optional "#" display name and an optional "~" index. Equality
 * compares the token sequences in order, and a string converts implicitly through the parser.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Menus
{
	/// <summary>
	/// A path of menu tokens, parsed from slash-separated text.
	/// </summary>
	public class MenuPath : IEnumerable<MenuPathToken>
	{
		readonly List<MenuPathToken> path;

		public MenuPath ()
		{
			path = new List<MenuPathToken> ();
		}

		MenuPath (IEnumerable<MenuPathToken> path)
		{
			this.path = path.ToList ();
		}

		public MenuPathToken this[int index]
		{
			// An index equal to Length gives null, so callers can read one position past the end;
			// any other out-of-range index throws from the list.
			get { return index == path.Count ? null : path[index]; }
		}

		public int Length { get { return path.Count; } }

		public void Add (MenuPath menuPath)
		{
			ObjectExtensions.AssertParameterNotNull (menuPath, "menuPath");
			foreach (MenuPathToken token in menuPath)
			{
				path.Add (token);
			}
		}

		public void Add (int index)
		{
			// Sets the index on the last token, so a token must already be present; on an empty
			// path Last throws.
			path.Last ().Index = index;
		}

		public void Add (string menuPath)
		{
			ObjectExtensions.AssertParameterNotNull (menuPath, "menuPath");
			foreach (string part in menuPath.Split ('/'))
			{
				// Given "{2#Edit}~5", the braces make a group named "2", "Edit" becomes the
				// display name, and the numeric name then replaces the "~" index 5 with 2.
				string name = part;
				MenuPathTokenType tokenType = MenuPathTokenType.MenuItem;
				if (name.StartsWith ("{", StringComparison.Ordinal) && name.EndsWith ("}", StringComparison.Ordinal))
				{
					// A segment that starts with "{}" stays a menu item with only its first two
					// characters dropped, so "{}ab}" becomes "ab}".
					if (name[1] == '}' && name.Length > 2)
					{
						name = name.Substring (2, name.Length - 2);
					}
					else
					{
						tokenType = MenuPathTokenType.MenuGroup;
						name = name.Substring (1, name.Length - 2);
					}
				}

				int? index = null;
				int indexSeparator = name.IndexOf ('~');
				if (indexSeparator != -1)
				{
					string indexText = name.Substring (indexSeparator + 1);
					// The "~" suffix is cut off before the "#" split, so the index must come last;
					// a non-numeric suffix makes int.Parse throw.
					name = name.Substring (0, indexSeparator);
					index = int.Parse (indexText);
				}

				int displaySeparator = name.IndexOf ('#');
				string displayName = name;
				if (displaySeparator != -1)
				{
					displayName = name.Substring (displaySeparator + 1);
					name = name.Substring (0, displaySeparator);
				}

				int groupIndex;
				if (tokenType == MenuPathTokenType.MenuGroup && int.TryParse (name, out groupIndex))
				{
					index = groupIndex;
				}

				path.Add (new MenuPathToken
				{
					Name = name, DisplayName = displayName, TokenType = tokenType, Index = index
				});
			}
		}

		public IEnumerator<MenuPathToken> GetEnumerator ()
		{
			return path.GetEnumerator ();
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return path.GetEnumerator ();
		}

		public override string ToString ()
		{
			// Each token is followed by a slash, so tokens "a" and "b" give "a/b/".
			return path.Aggregate (new StringBuilder (), (s, m) => s.Append (m).Append ("/"), s => s.ToString ());
		}

		public string ToDisplayMenuPath ()
		{
			return path.Aggregate (new StringBuilder (), (s, m) => s.Append (m.DisplayName ?? m.Name).Append ("/"), s => s.ToString ());
		}

		public string ToInvariantMenuPath ()
		{
			return path.Aggregate (new StringBuilder (), (s, m) => s.Append (m.Name).Append ("/"), s => s.ToString ());
		}

		public MenuPath TrimPath (int trimCount)
		{
			// Keeps all but the last trimCount tokens; a count of Length or more gives an empty
			// path.
			return new MenuPath (path.Take (path.Count - trimCount));
		}

		public static implicit operator MenuPath (string path)
		{
			// The collection initializer calls Add(string), so the text is parsed.
			return new MenuPath { path };
		}

		public override bool Equals (object obj)
		{
			return ObjectExtensions.IfIs<MenuPath, bool> (obj, a => Equals (a), false);
		}

		protected bool Equals (MenuPath menuPath)
		{
			return menuPath.SequenceEqual (this);
		}

		public override int GetHashCode ()
		{
			// Adds the token hashes, so equal sequences get equal hashes, while reordering the
			// tokens does not change the result.
			return path.Aggregate (0, (h, a) => unchecked (h + a.GetHashCode ()));
		}
	}
}
