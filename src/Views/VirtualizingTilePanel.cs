/*
 * Lays out items from the owning ItemsControl as fixed 132×128 tiles that wrap into as many
 * columns as fit the viewport width. It scrolls only vertically and acts as its own IScrollInfo.
 * Each measure pass recomputes the viewport and extent from the item count and clamps the shared
 * offset. It then drops containers outside a window of visible rows plus a small buffer and
 * generates the missing ones through the ItemContainerGenerator. Arrange places each realized
 * container from its item index and the offset. All scroll commands go through SetVerticalOffset,
 * which clamps the offset and triggers a new measure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
namespace AIExplorer.Views;
/// <summary>
/// Arranges a scrollable grid of tiles and realizes only the visible ones.
/// </summary>
public sealed class VirtualizingTilePanel:VirtualizingPanel,IScrollInfo
{
 private const double TileWidth=132;
 private const double TileHeight=128;
 private double offset;
 private double extentWidth;
 private double extentHeight;
 private double viewportWidth;
 private double viewportHeight;
 private int columns=1;
 /// <summary>
 /// Returns the virtual panel's measured size while creating visible tile containers.
 /// </summary>
/// <param name="available">The available layout space supplied by the panel.</param>
 protected override Size MeasureOverride(Size available)
 {
  var items=ItemsControl.GetItemsOwner(this);
  if(items is null)return default;
  // An unbounded size falls back to at least 200, using ActualWidth or the scroll owner's height,
  // defaulting to 500 when there is no owner.
  viewportWidth=double.IsInfinity(available.Width)?Math.Max(200,ActualWidth):Math.Max(1,available.Width);
  viewportHeight=double.IsInfinity(available.Height)?Math.Max(200,ScrollOwner?.ActualHeight??500):Math.Max(1,available.Height);
  // For example, a 600-wide viewport gives (int)(600/132) = 4 columns. Narrower viewports still
  // get one column.
  columns=Math.Max(1,(int)(viewportWidth/TileWidth));
  extentWidth=viewportWidth;
  // For example, 10 items in 4 columns give ceil(2.5) = 3 rows, which is 384 high.
  extentHeight=Math.Ceiling(items.Items.Count/(double)columns)*TileHeight;
  // Re-clamping keeps the offset valid after the item count or viewport shrinks.
  offset=Math.Clamp(offset,0,Math.Max(0,extentHeight-viewportHeight));
  ScrollOwner?.InvalidateScrollInfo();
  // One row above the viewport and two rows below are kept realized. For example, with offset 300,
  // height 400 and 4 columns, first = (2−1)·4 = 4 and last = (5+2)·4−1 = 27, capped at the last
  // item.
  var first=Math.Max(0,((int)(offset/TileHeight)-1)*columns);var last=Math.Min(items.Items.Count-1,(((int)((offset+viewportHeight)/TileHeight)+2)*columns)-1);
  var children=InternalChildren;var generator=ItemContainerGenerator;
  if(generator is null)return new Size(viewportWidth,viewportHeight);
  // Walking backward keeps the lower child indexes valid while containers are removed.
  for(var child=children.Count-1;child>=0;child--)
  {
   var itemIndex=generator.IndexFromGeneratorPosition(new GeneratorPosition(child,0));
   if(itemIndex<first||itemIndex>last)
   {
    generator.Remove(new GeneratorPosition(child,0),1);
    RemoveInternalChildRange(child,1);
   }
  }
  var position=generator.GeneratorPositionFromIndex(first);
  // A zero offset means the item at first is already realized at that child index. Otherwise it
  // belongs after child position.Index.
  var childIndex=position.Offset==0?position.Index:position.Index+1;
  using(generator.StartAt(position,GeneratorDirection.Forward,true))
   for(var index=first;index<=last;index++)
   {
    var child=(UIElement?)generator.GenerateNext(out var isNewlyRealized);
    if(child is null)break;
    // Only containers that are new, or not yet children, are inserted and prepared. Kept
    // containers are just measured again.
    if(isNewlyRealized||!children.Contains(child))
    {
     if(childIndex>=children.Count)AddInternalChild(child);else InsertInternalChild(childIndex,child);
     generator.PrepareItemContainer(child);
    }
    child.Measure(new Size(TileWidth,TileHeight));
    childIndex++;
   }
  return new Size(viewportWidth,viewportHeight);
 }
 /// <summary>
 /// Positions each materialized tile using its current scroll offset.
 /// </summary>
/// <param name="finalSize">The final layout size assigned by the panel.</param>
 protected override Size ArrangeOverride(Size finalSize)
 {
  var generator=ItemContainerGenerator;
  if(generator is null)return finalSize;
  for(var child=0;child<InternalChildren.Count;child++)
  {
   var index=generator.IndexFromGeneratorPosition(new GeneratorPosition(child,0));
   if(index<0)continue;
   // For example, item 9 with 4 columns lands at column 1 and row 2: x = 132 and y = 256 minus the
   // offset.
   InternalChildren[child].Arrange(new Rect((index%columns)*TileWidth,(index/columns)*TileHeight-offset,TileWidth,TileHeight));
  }
  return finalSize;
 }
/// <summary>
/// Handles the panel's change to dependency properties or item-container state.
/// </summary>
/// <param name="sender">The object performing the method's tile-view operation.</param>
/// <param name="args">Event data describing changed generator items.</param>
 protected override void OnItemsChanged(object sender,ItemsChangedEventArgs args)
 {
  base.OnItemsChanged(sender,args);
  // On a reset, all visual children are dropped so the next measure regenerates them.
  if(args.Action==System.Collections.Specialized.NotifyCollectionChangedAction.Reset&&InternalChildren.Count>0)RemoveInternalChildRange(0,InternalChildren.Count);
  else if((args.Action==System.Collections.Specialized.NotifyCollectionChangedAction.Remove||args.Action==System.Collections.Specialized.NotifyCollectionChangedAction.Replace)&&args.ItemUICount>0)RemoveInternalChildRange(args.Position.Index,args.ItemUICount);
  else if(args.Action==System.Collections.Specialized.NotifyCollectionChangedAction.Move&&args.ItemUICount>0)RemoveInternalChildRange(args.OldPosition.Index,args.ItemUICount);
  InvalidateMeasure();
 }
/// <summary>
/// Brings the requested logical tile index into the scroll viewport.
/// </summary>
/// <param name="index">The logical tile index offered value being set for perform the method's tile-view operation.</param>
 protected override void BringIndexIntoView(int index){var top=(index/columns)*TileHeight;if(top<offset)SetVerticalOffset(top);else if(top+TileHeight>offset+viewportHeight)SetVerticalOffset(top+TileHeight-viewportHeight);}
 public bool CanHorizontallyScroll{get;set;}
 public bool CanVerticallyScroll{get;set;}=true;
 /// <summary>
 /// Gets the panel's current scroll extent width.
 /// </summary>
 public double ExtentWidth=>extentWidth;
 /// <summary>
 /// Gets the panel's current scroll extent height.
 /// </summary>
 public double ExtentHeight=>extentHeight;
 /// <summary>
 /// Gets the visible horizontal viewport width.
 /// </summary>
 public double ViewportWidth=>viewportWidth;
 /// <summary>
 /// Gets the visible vertical viewport height.
 /// </summary>
 public double ViewportHeight=>viewportHeight;
 /// <summary>
 /// Horizontal scrolling is not supported, so the horizontal offset is always 0 and the horizontal
 /// commands do nothing.
 /// </summary>
 public double HorizontalOffset=>0;
 /// <summary>
 /// Gets the current vertical scroll offset.
 /// </summary>
 public double VerticalOffset=>offset;
 public ScrollViewer? ScrollOwner{get;set;}
 /// <summary>
 /// A line step is half a tile height (64), a page step is one viewport height, and a wheel step is
 /// two tile heights (256).
 /// </summary>
 public void LineUp()=>SetVerticalOffset(offset-TileHeight/2);
 public void LineDown()=>SetVerticalOffset(offset+TileHeight/2);
 public void PageUp()=>SetVerticalOffset(offset-viewportHeight);
 public void PageDown()=>SetVerticalOffset(offset+viewportHeight);
 public void MouseWheelUp()=>SetVerticalOffset(offset-TileHeight*2);
 public void MouseWheelDown()=>SetVerticalOffset(offset+TileHeight*2);
 public void LineLeft(){}public void LineRight(){}public void MouseWheelLeft(){}public void MouseWheelRight(){}public void PageLeft(){}public void PageRight(){}
 public void SetHorizontalOffset(double value){}
 /// <summary>
 /// Updates the scrollable vertical offset and invalidates dependent layout.
 /// </summary>
 /// <param name="value">The vertical scroll position offset value being set for perform the method's tile-view operation.</param>
 public void SetVerticalOffset(double value){offset=Math.Clamp(value,0,Math.Max(0,extentHeight-viewportHeight));InvalidateMeasure();ScrollOwner?.InvalidateScrollInfo();}
 /// <summary>
 /// Bounds are computed relative to the panel, so a negative top or a bottom past the viewport
 /// gives the scroll distance needed. The whole viewport rectangle is returned, and the input
 /// rectangle is returned if the transform throws.
 /// </summary>
 public Rect MakeVisible(Visual visual,Rect rectangle)
 {
  if(visual is null)return Rect.Empty;
  try
  {
   var bounds=visual.TransformToAncestor(this).TransformBounds(rectangle);
   if(bounds.Top<0)SetVerticalOffset(offset+bounds.Top);
   else if(bounds.Bottom>viewportHeight)SetVerticalOffset(offset+bounds.Bottom-viewportHeight);
   return new Rect(new Point(),new Size(viewportWidth,viewportHeight));
  }
  catch{return rectangle;}
 }
}
