/*
 * Lets an implementing object hold a settable ScmlDocument reference.
 */
using System;
using Obrivan.Data.ScmlParser.Scml;


namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    public interface IScmlDocumentOwner
    {
        ScmlDocument ScmlDocument { get; set; }
    }
}
