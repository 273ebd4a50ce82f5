/*
 * Abstracts configuration storage per interface type: version extraction, opening text readers and
 * writers, and connect and disconnect notifications.
 */
using System;
using System.IO;

namespace Obrivan.UIComposition.Config
{
    public interface IConfigStorageProvider
    {
        Version ExtractVersion(Type configInterface);

        TextReader OpenConfigRead(Type configInterface);

        TextWriter OpenConfigWrite(Type configInterface);

        event EventHandler StorageConnected;

        event EventHandler StorageDisconnecting;
    }
}
