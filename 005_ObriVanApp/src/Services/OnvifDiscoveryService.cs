using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ObriVan.App.Services;

/// <summary>
/// Source defaults to empty, so streams can be built without naming one.
/// </summary>
public sealed record OnvifStream(string Uri, int Width, int Height, string Encoding, string Profile, string Source = "");

/// <summary>
/// Each numbered channel carries exactly two streams, a main and a sub.
/// </summary>
public sealed record OnvifChannel(int Number, OnvifStream Main, OnvifStream Sub);
