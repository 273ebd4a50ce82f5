using ObriVan.Core.Models;

namespace ObriVan.Core.Services;

/// <summary>网络摄像头的名称、主机与端口。</summary>
public sealed record NetworkCamera(string Name, string Host, int Port);
