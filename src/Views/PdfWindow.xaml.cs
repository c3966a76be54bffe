using System.Windows;
using Microsoft.Web.WebView2.Core;
using AIExplorer.Controls;

namespace AIExplorer.Views;

public partial class PdfWindow : Window
{
}
