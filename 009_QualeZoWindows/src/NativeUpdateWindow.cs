namespace QualeZo.Windows;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using QualeZo.Controls;
using System.Runtime.InteropServices;
