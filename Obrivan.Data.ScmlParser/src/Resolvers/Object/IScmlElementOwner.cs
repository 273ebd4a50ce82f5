/*
 * Lets an implementing object hold a settable ScmlElement reference.
 */
using System;
using Obrivan.Data.ScmlParser.Scml;


namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    public interface IScmlElementOwner
    {
        ScmlElement ScmlElement { get; set; }
    }
}
