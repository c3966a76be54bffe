using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace AIExplorer.Views;

public partial class PdfWindow : Window
{
}
