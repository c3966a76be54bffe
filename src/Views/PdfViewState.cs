/*
 * An immutable record; changing the view means creating a new value.
 */
namespace AIExplorer.Views;

public sealed record PdfViewState(int Page,double Zoom,int Rotation,string Query,bool TwoPages=false);
