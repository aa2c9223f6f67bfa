namespace QualeZo.Windows;
using Avalonia.Controls;
using LorroVel.LocalAccess;
using System.Security.Cryptography;
using System.Text.Json;
using static LorroVel.CartridgeUpdatePackage;
public interface IUpdateLauncher{void Launch(string installerPath,Version targetVersion,string kitPage);}
/// <summary>
/// Close and Terminate report success, so a caller can escalate when a polite close fails.
/// </summary>
internal interface IUpdateWindow:IDisposable{bool Close();bool Terminate();bool WaitForExit(int milliseconds);}
