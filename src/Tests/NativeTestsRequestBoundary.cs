using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using static System.StringComparison;

#pragma warning disable S2971

namespace AIExplorer.Tests;

public static partial class NativeTests
{
}
