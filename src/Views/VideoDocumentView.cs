/*
 * Shows one local video file at a time in a dark stage, with a seek bar, play and restart buttons,
 * a time readout and a volume slider underneath. LoadAsync removes any previous player and builds
 * a fresh MediaElement. It then waits for that element's MediaOpened or MediaFailed event through
 * a TaskCompletionSource, giving up after 20 seconds or on cancellation. A generation counter
 * shared by LoadAsync and Clear lets the event handlers of a replaced player ignore late events.
 * Play, Pause and Seek act only after IsReady is set, and a 150 ms timer refreshes the time text
 * and seek bar while playing.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace AIExplorer.Views;
public sealed class VideoDocumentView : UserControl, IDisposable
{
/// <summary>
/// Entries include the leading dot and are matched case-insensitively, so ".MP4" is accepted.
/// </summary>
private static readonly string[] extensions=[".mp4",".m4v",".mov",".wmv",".avi",".mkv",".webm",".mpg",".mpeg",".3gp"];
public static bool IsSupportedExtension(string extension)=>extensions.Contains(extension,StringComparer.OrdinalIgnoreCase);
/// <summary>
/// The updating flag marks slider changes made by UpdateTime so they are not treated as user seeks,
/// opened holds the pending open of the current load, and generation is bumped by every load and
/// clear.
/// </summary>
private readonly Grid stage=new(){Background=new SolidColorBrush(Color.FromRgb(22,31,29))};private readonly TextBlock status=new(){Foreground=Brushes.White,Margin=new Thickness(18),TextWrapping=TextWrapping.Wrap,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};private readonly Button play=new(){Content="▶ 재생",Padding=new Thickness(8,5,8,5),Margin=new Thickness(1)},restart=new(){Content="처음",Padding=new Thickness(8,5,8,5),Margin=new Thickness(1)};private readonly TextBlock time=new(){Text="00:00 / 00:00",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(6,0,4,0),FontSize=11};public Slider SeekBar{get;}=new(){Minimum=0,Maximum=1,Margin=new Thickness(5,4,5,2),IsEnabled=false,ToolTip="재생 위치"};public Slider VolumeBar{get;}=new(){Minimum=0,Maximum=1,Value=.55,Width=72,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,0,0,0),ToolTip="볼륨"};private readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(150)};private MediaElement? media;private TaskCompletionSource<bool>? opened;private int generation;private bool updating;private bool disposed;
/// <summary>
/// Raised only when IsReady actually changes value, because every change goes through SetReady.
/// </summary>
public event Action<bool>? ReadyChanged;
internal Action<string>? PlaybackTraceForTests{get;set;}
internal MediaElement? PlayerForTests=>media;
/// <summary>
/// Seconds use the invariant culture with three decimals, so trace text reads the same on every
/// system locale.
/// </summary>
internal string PlaybackStateForTests=>$"ready={IsReady} playing={IsPlaying} loading={IsLoading} position={Position.TotalSeconds.ToString("F3",CultureInfo.InvariantCulture)} duration={Duration.TotalSeconds.ToString("F3",CultureInfo.InvariantCulture)} loaded={media?.IsLoaded??false} visible={media?.IsVisible??false} buffering={media?.IsBuffering??false} error={ErrorMessage}";
private void TracePlayback(string action)=>PlaybackTraceForTests?.Invoke($"{action} {PlaybackStateForTests}");
/// <summary>
/// Without a player, Position reads as zero and Volume reads as the slider value, which the next
/// player will receive.
/// </summary>
public bool IsReady{get;private set;}public bool IsPlaying{get;private set;}public bool IsLoading{get;private set;}public string? CurrentPath{get;private set;}public string? ErrorMessage{get;private set;}public TimeSpan Duration{get;private set;}public TimeSpan Position=>media?.Position??TimeSpan.Zero;public double Volume=>media?.Volume??VolumeBar.Value;public int VideoWidth=>media?.NaturalVideoWidth??0;public int VideoHeight=>media?.NaturalVideoHeight??0;
public VideoDocumentView(){FontFamily=PopupPresentation.TextFont;var root=new Grid();root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});Content=root;
stage.Children.Add(status);root.Children.Add(stage);var playback=new StackPanel{Margin=new Thickness(6,5,6,7)};Grid.SetRow(playback,1);root.Children.Add(playback);playback.Children.Add(SeekBar);var row=new WrapPanel{VerticalAlignment=VerticalAlignment.Center};playback.Children.Add(row);
row.Children.Add(play);row.Children.Add(restart);row.Children.Add(time);
var volumeLabel=new TextBlock{Text="볼륨",FontSize=10,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(5,0,0,0)};row.Children.Add(volumeLabel);row.Children.Add(VolumeBar);
// Restart seeks to zero and then pauses. Seek-bar changes are ignored while updating is set, so
// UpdateTime's own slider writes never cause another seek.
play.Click+=(_,_)=>{if(IsPlaying)Pause();else Play();};restart.Click+=(_,_)=>{Seek(TimeSpan.Zero);Pause();};SeekBar.ValueChanged+=(_,_)=>{if(!updating&&IsReady)Seek(TimeSpan.FromSeconds(SeekBar.Value));};VolumeBar.ValueChanged+=(_,_)=>{if(media is not null)media.Volume=VolumeBar.Value;};timer.Tick+=(_,_)=>UpdateTime();Unloaded+=(_,_)=>{TracePlayback("View.Unloaded");Pause();};UpdateControls();}
/// <summary>
/// Clear runs first, which bumps generation and cancels any earlier pending open. The version
/// captured afterwards identifies this load in every handler below.
/// </summary>
public async Task<bool> LoadAsync(string path,CancellationToken token=default){token.ThrowIfCancellationRequested();Clear();if(disposed)throw new ObjectDisposedException(nameof(VideoDocumentView));var version=++generation;CurrentPath=Path.GetFullPath(path);IsLoading=true;ErrorMessage=null;status.Text="동영상을 불러오는 중…";status.Visibility=Visibility.Visible;
// Manual loaded and unloaded behaviour keeps the element from playing on its own. Inserting at
// index 0 keeps the status text drawn above the video. Asynchronous continuations stop the
// awaiting caller from running inside the media event handler.
var player=new MediaElement{LoadedBehavior=MediaState.Manual,UnloadedBehavior=MediaState.Manual,Stretch=Stretch.Uniform,ScrubbingEnabled=true,Volume=VolumeBar.Value};media=player;player.Loaded+=(_,_)=>TracePlayback("Media.Loaded");player.Unloaded+=(_,_)=>TracePlayback("Media.Unloaded");stage.Children.Insert(0,player);var completion=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);opened=completion;
// Once opened, the player is paused and rewound, so a loaded video rests on its first frame
// instead of playing.
player.MediaOpened+=(_,_)=>{if(version!=generation||media!=player)return;TracePlayback("MediaOpened.begin");Duration=player.NaturalDuration.HasTimeSpan?player.NaturalDuration.TimeSpan:TimeSpan.Zero;IsLoading=false;SetReady(true);player.Pause();player.Position=TimeSpan.Zero;IsPlaying=false;status.Visibility=Visibility.Collapsed;UpdateControls();UpdateTime();TracePlayback("MediaOpened.ready");completion.TrySetResult(true);};
player.MediaFailed+=(_,e)=>{if(version!=generation||media!=player)return;TracePlayback($"MediaFailed {e.ErrorException}");Fail($"동영상을 재생하지 못했습니다. Windows에서 지원하는 코덱인지 확인하거나 아래 ‘원본 앱으로 열기’를 사용하세요.\n{e.ErrorException.Message}");completion.TrySetResult(false);};
// End events are ignored unless the position is within 100 ms of Duration. For example, with a 10
// s video and the position at 4 s after a seek, the event is dropped.
player.MediaEnded+=(_,_)=>{if(version!=generation||media!=player)return;TracePlayback("MediaEnded");if(Duration>TimeSpan.Zero&&player.Position<Duration-TimeSpan.FromMilliseconds(100)){TracePlayback("MediaEnded.ignored-after-seek");return;}Pause();UpdateTime();};
// A timeout or failure shows an error only if no newer load has started. The finally block clears
// opened only while it still belongs to this load.
try{player.Source=new Uri(CurrentPath,UriKind.Absolute);player.Pause();return await completion.Task.WaitAsync(TimeSpan.FromSeconds(20),token);}catch(OperationCanceledException){if(version==generation)Clear();throw;}catch(TimeoutException){if(version==generation)Fail("동영상 열기가 지연되고 있습니다. 아래 ‘원본 앱으로 열기’에서 확인할 수 있습니다.");return false;}catch(Exception ex){if(version==generation)Fail("동영상을 열지 못했습니다.\n"+ex.Message);return false;}finally{if(opened==completion)opened=null;}
}
private void SetReady(bool value){if(IsReady==value)return;IsReady=value;ReadyChanged?.Invoke(value);}
/// <summary>
/// Errors from closing the player are swallowed. The element stays in the stage while the status
/// text shows the message.
/// </summary>
private void Fail(string message){timer.Stop();IsLoading=false;IsPlaying=false;SetReady(false);ErrorMessage=message;status.Text=message;status.Visibility=Visibility.Visible;try{media?.Close();if(media is not null)media.Source=null;}catch{}UpdateControls();}
public void Play(){if(!IsReady||media is null)return;
 // Playing from within 100 ms of the end rewinds first. For example, with a 10 s video at 9.95 s,
 // playback starts again from 0.
 if(Duration>TimeSpan.Zero&&media.Position>=Duration-TimeSpan.FromMilliseconds(100))
  media.Position=TimeSpan.Zero;
 TracePlayback("Play.before");
 media.Play();IsPlaying=true;timer.Start();UpdateControls();TracePlayback("Play.after");}
/// <summary>
/// Playing state, timer and labels are reset even when no player is ready.
/// </summary>
public void Pause(){TracePlayback("Pause");if(media is not null&&IsReady){try{media.Pause();}catch{}}IsPlaying=false;timer.Stop();UpdateControls();UpdateTime();}
/// <summary>
/// The target is clamped to [0, Duration]. An unknown duration of zero forces every seek to 0.
/// </summary>
public void Seek(TimeSpan position){if(!IsReady||media is null)return;var target=Math.Clamp(position.TotalSeconds,0,Math.Max(0,Duration.TotalSeconds));media.Position=TimeSpan.FromSeconds(target);UpdateTime();}
/// <summary>
/// For example, 75 s gives 01:15 and 3725 s gives 1:02:05.
/// </summary>
private static string Clock(TimeSpan value)=>value.TotalHours>=1?value.ToString(@"h\:mm\:ss"):value.ToString(@"mm\:ss");
/// <summary>
/// Maximum is at least 1, so the slider keeps a valid range when the duration is zero.
/// </summary>
private void UpdateTime(){var current=Position;time.Text=$"{Clock(current)} / {Clock(Duration)}";updating=true;SeekBar.Maximum=Math.Max(1,Duration.TotalSeconds);SeekBar.Value=Math.Clamp(current.TotalSeconds,0,SeekBar.Maximum);updating=false;}
/// <summary>
/// Seeking needs a known, positive duration as well as a ready player.
/// </summary>
private void UpdateControls(){play.IsEnabled=restart.IsEnabled=IsReady;SeekBar.IsEnabled=IsReady&&Duration>TimeSpan.Zero;play.Content=IsPlaying?"Ⅱ 일시정지":"▶ 재생";}
/// <summary>
/// Generation is bumped before the old player is stopped, so any event it raises while closing
/// fails the version check. Close errors are swallowed.
/// </summary>
public void Clear(){generation++;timer.Stop();var waiting=opened;opened=null;waiting?.TrySetCanceled();var oldMedia=media;media=null;if(oldMedia is not null){try{oldMedia.Stop();oldMedia.Close();oldMedia.Source=null;}catch{}stage.Children.Remove(oldMedia);}CurrentPath=null;IsLoading=false;IsPlaying=false;ErrorMessage=null;Duration=TimeSpan.Zero;SetReady(false);status.Text="동영상을 선택하세요.";status.Visibility=Visibility.Visible;UpdateControls();UpdateTime();}
/// <summary>
/// After disposal, LoadAsync throws ObjectDisposedException. Repeated calls do nothing.
/// </summary>
public void Dispose(){if(disposed)return;Clear();disposed=true;}
}
