/*
 * Lets an implementer hold a settable ScmlElement named as its property element.
 */
using System;
using Obrivan.Data.ScmlParser.Scml;


namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    public interface IScmlPropertyElementOwner
    {
        ScmlElement ScmlPropertyElement { get; set; }
    }
}
