/*
 * Reads and writes object graphs as SCML text for a root type T. GenericScmlSerializer<T> builds a
 * parser, an object builder and a reverse builder on first use, all sharing one type resolver.
 * That resolver is fed by a per-T namespace table and by converters registered earlier.
 * Registering a namespace or converter clears the parser, so the next call rebuilds everything.
 * CollectionDebugView<T> gives the debugger a flat array view of a collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Obrivan.Data.ScmlParser.Scml;
using Obrivan.Data.ScmlParser.Resolvers.Object;
using System.Threading;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser
{
	/// <summary>
	/// Shows a collection in the debugger by copying it into a new array on each read of Items. A
	/// null collection is rejected at construction.
	/// </summary>
	public class CollectionDebugView<T> {
	    private readonly ICollection<T> collection;
        public CollectionDebugView( ICollection<T> collection ) {
            if ( collection == null ) throw new ArgumentNullException( "collection" );
            this.collection = collection;
        }

        [System.Diagnostics.DebuggerBrowsable( System.Diagnostics.DebuggerBrowsableState.RootHidden )]
        public T[] Items {
            get {
				var items = new T[collection.Count];
				collection.CopyTo(items, 0);
            	return items;
			}
		}

	}

	public class GenericScmlSerializer<T> : IGenericScmlSerializer {
		private static readonly NamespaceCollection NsCollection;

		/// <summary>
		/// The assembly that holds System.String and the other built-in types ("mscorlib" on .NET
		/// Framework, System.Private.CoreLib here); XmlTypeTagResolver looks assemblies up by this name.
		/// </summary>
		private static readonly string CoreLibrary = typeof(string).Assembly.GetName().Name;

		/// <summary>
		/// Runs once for each closed type T, so all serializers for the same T start from the same
		/// table. Unless T's full name equals one of the listed built-in names, T's assembly and
		/// namespace are added.
		/// </summary>
		static GenericScmlSerializer() {
			var type = typeof (T);
			NsCollection = new NamespaceCollection {
				{ "", CoreLibrary, "System.String" },
				{ "", CoreLibrary, "System.Single" },
				{ "", CoreLibrary, "System.Double" },
				{ "", CoreLibrary, "System.Byte" },
				{ "", CoreLibrary, "System.Int32" },
				{ "", CoreLibrary, "System.Int16" },
				{ "", CoreLibrary, "System.UInt32" },
				{ "", CoreLibrary, "System.UInt16" },
				{ "", CoreLibrary, "System.Boolean" },
			};

            if (NsCollection.All(a => a.Item3 != type.FullName))
            {
                NsCollection.Add("", type.Assembly.GetName().Name, type.Namespace );
            }
		}

		private readonly NamespaceCollection namespaceCollection;
		
		public event EventHandler<GenericScmlParserEventArgs<ScmlParserResult>> ParsingCompleted;
        public event EventHandler<GenericScmlParserEventArgs<ScmlObjectBuilderResult>> BuildingCompleted;
		
		public GenericScmlSerializer() {
			namespaceCollection = NsCollection;
		}
		
		/// <summary>
		/// Replayed in registration order into each new TypeResolver, so converters survive every
		/// rebuild.
		/// </summary>
		private readonly List< Action< ObjectTypeResolver > > converters = new List<Action<ObjectTypeResolver>>();

		private ObjectTypeResolver TypeResolver { get; set; }
		private ScmlParser ScmlParser { get; set; }
		private ScmlObjectBuilder ObjectBuilder { get; set; }
		private ScmlReverseObjectBuilder ObjectUnbuilder { get; set; }

		protected void CreateParserClasses() {
			// Built lazily and only once. Registering a converter or namespace afterwards clears
			// ScmlParser and forces a rebuild.
			if ( this.ScmlParser != null ) return;

			this.ScmlParser = new ScmlParser( null );
			TypeResolver = new ObjectTypeResolver( new XmlTypeTagResolver( NsCollection ) );
			converters.ForEach( a => a( TypeResolver ) );
			// The current thread's culture is captured here, so culture changes after this point
			// apply only after a rebuild.
			ObjectBuilder = new ScmlObjectBuilder( TypeResolver ) { BuilderCulture = Thread.CurrentThread.CurrentCulture };
			ObjectUnbuilder = new ScmlReverseObjectBuilder( TypeResolver ) { BuilderCulture = Thread.CurrentThread.CurrentCulture };
		}

		public void RegisterNamespace( string assembly, string @namespace ) {
			namespaceCollection.Add( "", assembly, @namespace );
			// Clearing the parser makes the next Serialize or Deserialize rebuild the resolver
			// with this namespace.
			this.ScmlParser = null;
		}

		public void Serialize(T root, TextWriter destination) {
		    CreateParserClasses();

			var doc = ObjectUnbuilder.DecomposeRootObject(root);
			doc.ToXMLString( destination );
		}

    	public T Deserialize(TextReader source) {
			CreateParserClasses();
			
			var parserResult = ScmlParser.Parse( source, false );
			ParsingCompleted.RaiseIfExits( this, new GenericScmlParserEventArgs<ScmlParserResult>
			                                     	{ Result = parserResult } );

			// A ParsingCompleted handler may register a converter or namespace, which nulls
			// ScmlParser. This second call rebuilds the resolver before building objects.
			CreateParserClasses();

			var buildResult = ObjectBuilder.BuildObject( parserResult.RootElement );
            BuildingCompleted.RaiseIfExits(this,
               new GenericScmlParserEventArgs<ScmlObjectBuilderResult>
               {
                   Result = buildResult
               });
            return ( T ) buildResult.Object;
		}

		void IGenericScmlSerializer.Serialize( object root, TextWriter destination ) {
			// Throws InvalidCastException when root is not a T.
			Serialize((T) root, destination);
		}

		object IGenericScmlSerializer.Deserialize( TextReader source ) {
			return Deserialize( source );
		}

        #region Converter Registration

        public void RegisterConverter<TSourceType, TTargetType>() {
			// Deferred until the next rebuild, where it is applied to the fresh TypeResolver.
			converters.Add( a => a.RegisterConverter<TSourceType, TTargetType>() );
			this.ScmlParser = null;
		}

		#endregion
	}



	public class GenericScmlParserEventArgs<TPayload> : EventArgs {
		public TPayload Result { get; set; }
	}
}
