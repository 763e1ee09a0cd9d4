/*
 * Runs an in-game replay library on the title screen: it finds a native replay runtime by
 * reflection, lists local recordings and online recordings found by host nickname, downloads them
 * and starts playback. Searches, local scans, downloads and file resolving run as background
 * tasks; Update and PollLibrary collect their results on later frames. Starting a replay is a
 * two-step handshake: the resolved file waits in prepared while Photon disconnects, and only a
 * Disconnected peer lets StartFromMenu run. During playback LateUpdate pumps the runtime each
 * frame, and OnGUI draws the IMGUI panel while HoldMenuInput disables the game's own UI input
 * underneath it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using PeakPacketReplay.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace PeakPacketReplay.InGame { [BepInPlugin("cn.elterix.peak.packetreplay.native","PEAK 录像回放","1.3.2")] public sealed class Plugin:BaseUnityPlugin { private Type runtime; private MethodInfo start,pump; private bool panel,playing,disconnectedWait,menu; private string cacheDirectory="",recordingsDirectory="",searchName="",detectedName="",searchMessage="",localMessage="",status=""; private Task<string> loading; private Task<OnlineReplaySearchResult> searchTask; private Task<IReadOnlyList<LocalReplayItem>> scanTask; private Task<string> downloadTask; private CancellationTokenSource searchCancellation,scanCancellation,downloadCancellation; private OnlineReplayClient online; private OnlineReplaySearchResult searchResult; private IReadOnlyList<LocalReplayItem> localRecordings=Array.Empty<LocalReplayItem>(); private IReadOnlyList<ReplayLibraryItem> libraryRows=Array.Empty<ReplayLibraryItem>(); private OnlineReplayItem activeDownload; private bool waitForNickname; private double nextNicknameCheck,downloadProgress; private Vector2 libraryScroll; private string prepared="",browsePath="",currentDirectory=""; private bool browsing; private Vector2 fileScroll; private double disconnectDeadline,nextInputHold;
/// <summary>
/// Behaviours switched off by Hold. ReleaseMenuInput re-enables exactly these, so a component the
/// game had already disabled is never turned on.
/// </summary>
private readonly List<Behaviour> heldMenuInput=new List<Behaviour>();
/// <summary>
/// Current folder listing from Browse, with subfolders first and then names. The flag decides
/// whether a click navigates into the entry or selects it as a file.
/// </summary>
private (string Path,bool Directory)[] fileEntries=Array.Empty<(string Path,bool Directory)>();
/// <summary>
/// Styles are built lazily by EnsureLibraryTheme. Every texture made by Swatch is kept here so
/// DisposeLibraryTheme can destroy it.
/// </summary>
private Font libraryFont; private GUIStyle titleStyle,labelStyle,detailStyle,noteStyle,primaryStyle,secondaryStyle,fieldStyle,badgeStyle; private readonly List<Texture2D> libraryTextures=new List<Texture2D>();
/// <summary>
/// Downloaded, Cloud and Local tint the status badges in DrawLibraryRow. EmptyRow and AlternateRow
/// stripe the rows and back the text field.
/// </summary>
private static readonly Color Cream=new Color(.91f,.88f,.77f,1),Muted=new Color(.77f,.71f,.61f,1),Brown=new Color(.20f,.17f,.14f,1),Amber=new Color(.93f,.71f,.36f,1),EmptyRow=new Color(.25f,.21f,.173f,1),AlternateRow=new Color(.278f,.236f,.192f,1),Downloaded=new Color(.29f,.38f,.28f,1),Cloud=new Color(.45f,.31f,.17f,1),Local=new Color(.34f,.30f,.25f,1);
/// <summary>
/// Name given to the search field so the Enter key and the placeholder can test whether it has
/// focus.
/// </summary>
private const string SearchControl="PeakReplayHostName";
/// <summary>
/// Called only from Awake. A configured recordings path that Path.GetFullPath rejects falls back to
/// ReplayLibrary.DefaultDirectory. An origin rejected with ArgumentException leaves online null,
/// which each search and download path checks, and shows a message instead.
/// </summary>
private void InitializeOnline() { cacheDirectory=Path.Combine(Paths.CachePath,"PeakPacketReplay"); string configuredDirectory=Config.Bind("Replay","RecordingsDirectory",ReplayLibrary.DefaultDirectory,"下载的录像 ZIP 保存位置。").Value; try { recordingsDirectory=Path.GetFullPath(configuredDirectory); } catch(Exception ex) when(ex is ArgumentException or NotSupportedException or IOException){recordingsDirectory=ReplayLibrary.DefaultDirectory;} string origin=Config.Bind("Replay","ServiceOrigin","https://peak.elterix.cn","录像服务网站。正式环境使用 HTTPS；本机开发可配置 http://localhost:8787。").Value; try{online=new OnlineReplayClient(cacheDirectory,origin);}catch(ArgumentException){searchMessage="录像服务地址无效，请检查组件配置。";} }
/// <summary>
/// Returns an empty string when Steam is not initialized or the lookup throws. Callers treat an
/// empty name as not known yet.
/// </summary>
private static string CurrentPlayerName(){try{return SteamManager.Initialized?OnlineReplayClient.NormalizeHostName(Peak.Network.NetworkingUtilities.GetUsername()):"";}catch(Exception){return "";}}
/// <summary>
/// Menu input is held even when the runtime is not Ready, so the notice stays clickable. Resetting
/// nextInputHold to 0 makes HoldMenuInput skip its throttle this time.
/// </summary>
private void OpenPanel(){if(!CanOpenLibrary)return;panel=true;browsing=false;status="";libraryScroll=Vector2.zero;nextInputHold=0;HoldMenuInput();if(!Ready)return;RefreshLocal();SearchMyRecordings();}
/// <summary>
/// Closing stops nickname polling and the search, but a running scan or download keeps going;
/// PollLibrary still collects it on the menu.
/// </summary>
private void ClosePanel(){panel=false;browsing=false;waitForNickname=false;CancelSearch();ReleaseMenuInput();}
/// <summary>
/// With a known nickname the search starts at once. Otherwise the list falls back to local rows,
/// and PollLibrary retries CurrentPlayerName once per second, searching as soon as a name appears.
/// </summary>
private void SearchMyRecordings(){detectedName=CurrentPlayerName(); searchName=detectedName;if(online==null)return;if(detectedName.Length>0){SearchOnline();return;}CancelSearch();searchResult=null;RebuildLibrary();waitForNickname=online!=null;nextNicknameCheck=Time.realtimeSinceStartupAsDouble+1;searchMessage="等待游戏昵称，可手动输入房主昵称。";}
/// <summary>
/// The previous search is cancelled first, so at most one searchTask exists. Clearing searchResult
/// and rebuilding removes stale online rows while the new query runs.
/// </summary>
private void SearchOnline(){if(!(menu&&Ready))return;if(playing)return;if(online==null)return;waitForNickname=false;CancelSearch();searchResult=null;RebuildLibrary();libraryScroll=Vector2.zero;searchMessage="正在查找线上录像…";searchCancellation=new CancellationTokenSource();searchTask=online.SearchAsync(searchName,searchCancellation.Token);}
/// <summary>
/// The fields are copied into locals before Task.Run, so the background scan does not read fields
/// the main thread may change. A newer scan cancels the older one.
/// </summary>
private void RefreshLocal(){if(!Ready||!menu)return;CancelTask(ref scanTask,ref scanCancellation);string[] directories={DownloadsDirectory,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),currentDirectory};string cache=cacheDirectory;string recordings=recordingsDirectory;scanCancellation=new CancellationTokenSource();var cancellation=scanCancellation.Token;localMessage="正在查找本地录像…";scanTask=Task.Run(()=>ReplayLibrary.Scan(cache,directories,cancellation,recordings),cancellation);}
/// <summary>
/// Online history is empty before any search returns. The third argument tells Merge whether an
/// online result exists at all.
/// </summary>
private void RebuildLibrary(){libraryRows=ReplayLibrary.Merge(searchResult?.History??Array.Empty<OnlineReplayItem>(),localRecordings,searchResult!=null);}
/// <summary>
/// Runs every menu frame. Each finished task is detached and its token source disposed before
/// GetResult, so a thrown error still leaves the fields ready for the next task. A finished
/// download triggers RefreshLocal, so the new ZIP shows up as a local file.
/// </summary>
private void PollLibrary(){if(panel&&waitForNickname&&Time.realtimeSinceStartupAsDouble>=nextNicknameCheck){nextNicknameCheck=Time.realtimeSinceStartupAsDouble+1;string name=CurrentPlayerName();if(name.Length>0){detectedName=searchName=name;SearchOnline();}}if(searchTask?.IsCompleted==true){var task=searchTask;searchTask=null;searchCancellation?.Dispose();searchCancellation=null;try{searchResult=task.GetAwaiter().GetResult();searchMessage=searchResult.History.Count==0?"该昵称暂无可下载的线上录像。":searchResult.HasMore?"已显示最近 100 份线上录像。":"";RebuildLibrary();}catch(Exception ex){searchMessage=FriendlyLibraryError(ex,"暂时无法查询线上录像。");}}if(scanTask?.IsCompleted==true){var scan=scanTask;scanTask=null;scanCancellation?.Dispose();scanCancellation=null;try{localRecordings=scan.GetAwaiter().GetResult();localMessage="";RebuildLibrary();}catch(Exception ex){localMessage=FriendlyLibraryError(ex,"暂时无法读取本地录像。");}}if(downloadTask?.IsCompleted==true){var task=downloadTask;downloadTask=null;activeDownload=null;downloadCancellation?.Dispose();downloadCancellation=null;try{task.GetAwaiter().GetResult();status="录像已下载，可离线播放。";RefreshLocal();}catch(Exception ex){status=FriendlyLibraryError(ex,"暂时无法下载录像。");}}}
/// <summary>
/// Cancellation maps to a fixed cancelled text. Any other message is shown only if it has 1 to 180
/// characters and starts in the CJK range U+4E00 to U+9FFF. For example, "Access denied" starts
/// with 'A' (0x41) and gets the fallback instead.
/// </summary>
private static string FriendlyLibraryError(Exception error,string fallback){var source=error.GetBaseException();if(error is OperationCanceledException||source is OperationCanceledException)return "已取消。";string text=source.Message;return text.Length>0&&text.Length<=180&&text[0]>=0x4E00&&text[0]<=0x9FFF?text:fallback;}
/// <summary>
/// Only one download may run, and none during a local scan. Items whose RoomCode and FeatureCode
/// match a local recording are skipped. The progress callback checks the captured source, so late
/// reports from a cancelled download cannot overwrite the bar of a newer one.
/// </summary>
private void DownloadOnline(OnlineReplayItem item){if(!(menu&&Ready))return;if(playing)return;if(Busy||online==null||downloadTask!=null||scanTask!=null)return;if(localRecordings.Any(local=>local.RoomCode==item.RoomCode&&local.FeatureCode==item.FeatureCode))return;downloadProgress=0;activeDownload=item;status="";var cancellation=downloadCancellation=new CancellationTokenSource();downloadTask=online.DownloadAsync(item,recordingsDirectory,cancellation.Token,new Progress<double>(value=>{if(downloadCancellation==cancellation)downloadProgress=value;}));}
private void CancelSearch(){CancelTask(ref searchTask,ref searchCancellation);}
/// <summary>
/// Cancels and disposes the source, then nulls both references. The continuation runs only if the
/// task faults, and reading Exception marks that error as observed.
/// </summary>
private static void CancelTask<T>(ref Task<T> task,ref CancellationTokenSource source){source?.Cancel();source?.Dispose();source=null;if(task!=null)task.ContinueWith(failed=>_=failed.Exception,CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously|TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.NotOnRanToCompletion,TaskScheduler.Default);task=null;}
/// <summary>
/// Cancels all background library work. It is called on leaving the title scene, once a replay
/// starts, and from OnDestroy through DisposeOnline.
/// </summary>
private void StopLibraryWork(){waitForNickname=false;CancelSearch();CancelTask(ref scanTask,ref scanCancellation);CancelTask(ref downloadTask,ref downloadCancellation);activeDownload=null;}
private void DisposeOnline(){StopLibraryWork();online?.Dispose();}
/// <summary>
/// True while a file is being resolved or Photon is being awaited to disconnect. Most buttons are
/// disabled then.
/// </summary>
private bool Busy=>loading!=null||disconnectedWait;
/// <summary>
/// The loader must publish "ready" in AppDomain data, and Awake must have found both runtime
/// methods.
/// </summary>
private bool Ready=>object.Equals(AppDomain.CurrentDomain.GetData("PeakPacketReplay.Loader.Status"),"ready")&&start!=null&&pump!=null;
/// <summary>
/// Requires the title scene, no replay, no pending load, no Photon room joined or being entered,
/// and no open modal.
/// </summary>
private bool CanOpenLibrary=>menu&&!playing&&!Busy&&!PhotonNetwork.InRoom&&!Peak.Network.NetworkingUtilities.EnteringRoom&&!Zorro.UI.Modal.Modal.IsOpen;
private static string DownloadsDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads");
/// <summary>
/// The runtime type is looked up in Photon's assembly; if it is absent, start and pump stay null
/// and Ready stays false. online is created only here, so it stays null unless Ready already holds
/// at Awake.
/// </summary>
private void Awake(){ runtime=typeof(Photon.Pun.PhotonNetwork).Assembly.GetType("PeakPacketReplay.NativeRuntime.NativeReplayEntry"); start=runtime?.GetMethod("StartFromMenu"); pump=runtime?.GetMethod("TryDispatch"); menu=SceneManager.GetActiveScene().name=="Title"; SceneManager.activeSceneChanged+=OnActiveSceneChanged; if(Ready) InitializeOnline(); Logger.LogInfo("In-game replay library loaded. Open it from the main menu or press F8.");}
/// <summary>
/// On leaving the title scene, input is released and library work stops. The panel stays open
/// during playback because LateUpdate uses it to report failures.
/// </summary>
private void OnActiveSceneChanged(Scene previous,Scene active){menu=active.name=="Title";if(menu)return;ReleaseMenuInput();StopLibraryWork();if(!playing)ClosePanel();}
/// <summary>
/// Outside the menu nothing runs unless a load or disconnect wait must finish. GetResult rethrows a
/// resolve failure into the catch below. After a good resolve, Photon is disconnected if it is not
/// already, and a 15-second real-time deadline starts.
/// </summary>
private void Update(){if(!menu&&!Busy)return;if(menu&&!playing&&!Busy){var f8=Input.GetKeyDown(KeyCode.F8);if(panel&&(f8||Input.GetKeyDown(KeyCode.Escape)))ClosePanel();else if(f8&&CanOpenLibrary)OpenPanel();}if(menu)PollLibrary();try{if(loading?.IsCompleted==true){var prep=loading;loading=null;prepared=prep.GetAwaiter().GetResult();if(!menu||PhotonNetwork.InRoom)throw new InvalidOperationException("请回到主菜单后打开录像。");if(!Ready)throw new InvalidOperationException("回放组件未就绪，请检查组件安装和游戏版本。");if(PhotonNetwork.NetworkingClient.LoadBalancingPeer.PeerState!=ExitGames.Client.Photon.PeerStateValue.Disconnected)PhotonNetwork.Disconnect();disconnectedWait=true;disconnectDeadline=Time.realtimeSinceStartupAsDouble+15;status="正在进入回放…";}
// Each frame checks the peer state. StartFromMenu is invoked only after a Disconnected report,
// then playing is set and the library shuts down. The catch clears the pending file, shows a
// friendly message, reopens the panel on the menu, and logs only the exception type name.
if(disconnectedWait){if(!menu||PhotonNetwork.InRoom)throw new InvalidOperationException("请回到主菜单后打开录像。");if(PhotonNetwork.NetworkingClient.LoadBalancingPeer.PeerState==ExitGames.Client.Photon.PeerStateValue.Disconnected){disconnectedWait=false;start.Invoke(null,new object[]{prepared});playing=true;prepared="";ClosePanel();StopLibraryWork();Logger.LogInfo("Replay started from the in-game library.");}else if(Time.realtimeSinceStartupAsDouble>=disconnectDeadline)throw new InvalidOperationException("暂时无法进入回放，请稍后重试。");}}catch(Exception caught){disconnectedWait=false;prepared="";status=FriendlyLibraryError(caught,"无法打开此文件，请选择完整的 PEAK 3.1 录像 ZIP。");if(menu)panel=true;Logger.LogWarning("Replay input rejected: "+caught.GetBaseException().GetType().Name);}}
/// <summary>
/// The file is resolved on the thread pool with no cancellation token. Update picks up the result
/// through loading.
/// </summary>
private void SelectFile(string input){if(!menu||PhotonNetwork.InRoom)return;if(!Ready)return;if(Busy||playing)return;string cache=cacheDirectory;loading=Task.Run(()=>ReplayInput.ResolveFile(input,cache,default(CancellationToken)));status="正在读取录像…";}
/// <summary>
/// Surrounding whitespace and quotes are trimmed, so pasted paths work. A file path goes straight
/// to SelectFile. For a folder, only the first 1000 entries are read, and the cap applies before
/// the filter keeps subfolders, .zip and .peaknet. The folder becomes currentDirectory, which
/// RefreshLocal scans and the up button uses.
/// </summary>
private void Browse(string path){try{path=Path.GetFullPath(path.Trim().Trim('"'));if(File.Exists(path)){SelectFile(path);return;}if(!Directory.Exists(path)){status="找不到此文件夹。";return;}var items=new List<(string Path,bool Directory)>();foreach(var item in Directory.EnumerateFileSystemEntries(path).Take(1000)){bool directory=Directory.Exists(item);string extension=Path.GetExtension(item);if(directory||extension.Equals(".zip",StringComparison.OrdinalIgnoreCase)||extension.Equals(".peaknet",StringComparison.OrdinalIgnoreCase))items.Add((item,directory));}fileEntries=items.OrderByDescending(entry=>entry.Directory).ThenBy(entry=>Path.GetFileName(entry.Path),StringComparer.CurrentCultureIgnoreCase).ToArray();browsePath=currentDirectory=path;browsing=true;fileScroll=Vector2.zero;status="";}catch(Exception error)when(error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException){status="无法读取此位置，请选择其他文件夹。";}}
/// <summary>
/// The runtime is pumped once per frame with the Photon client while playing, until a failure
/// reopens the panel. On a reported failure, its PlaybackPhase text becomes the message and the
/// cursor is freed.
/// </summary>
private void LateUpdate(){ if(menu&&(panel||Busy))HoldMenuInput();if(!playing||panel)return; try{pump.Invoke(null,new object[]{PhotonNetwork.NetworkingClient});var failed=runtime?.GetProperty("HasFailed")?.GetValue(null);if(failed is bool fault&&fault){status=(runtime.GetProperty("PlaybackPhase")?.GetValue(null) as string)??"回放已停止。";panel=true;ReleaseErrorPointer();}}catch(Exception caught){status="回放已停止，请退出游戏后重新打开。";panel=true;ReleaseErrorPointer();Logger.LogError("Replay pump stopped: "+caught.GetBaseException().GetType().Name);} }
/// <summary>
/// The observer call is best effort and any error is swallowed. The cursor is always unlocked and
/// shown afterwards.
/// </summary>
private static void ReleaseErrorPointer(){ try{typeof(Photon.Pun.PhotonNetwork).Assembly.GetType("PeakPacketReplay.NativeRuntime.NativeReplayObserver")?.GetMethod("ReleaseForTimeline")?.Invoke(null,null);}catch{} Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}
/// <summary>
/// Limits the scene-wide FindObjectsByType searches to one every 0.5 s of real time. Repeating them
/// also catches UI objects created after the panel opened.
/// </summary>
private void HoldMenuInput(){double now=Time.realtimeSinceStartupAsDouble;if(now<nextInputHold)return;nextInputHold=now+.5;foreach(var raycaster in FindObjectsByType<GraphicRaycaster>(FindObjectsSortMode.None))Hold(raycaster);foreach(var module in FindObjectsByType<BaseInputModule>(FindObjectsSortMode.None))Hold(module);} 
/// <summary>
/// Destroyed or already disabled behaviours are skipped, so releasing input never enables them.
/// </summary>
private void Hold(Behaviour item){if(!item||!item.enabled)return;if(!heldMenuInput.Contains(item))heldMenuInput.Add(item);item.enabled=false;}
/// <summary>
/// Unity's bool check skips behaviours destroyed while they were held.
/// </summary>
private void ReleaseMenuInput(){foreach(var item in heldMenuInput)if(item)item.enabled=true;heldMenuInput.Clear();}
/// <summary>
/// Unsubscribes from scene changes, cancels work, disposes the client, restores held input and
/// destroys theme assets.
/// </summary>
private void OnDestroy(){SceneManager.activeSceneChanged-=OnActiveSceneChanged;DisposeOnline();ReleaseMenuInput();DisposeLibraryTheme();}
/// <summary>
/// Layout uses a virtual 1000×650 canvas. At 1920×1080, min(1.92, 1.66) = 1.66 is clamped to 1.55,
/// so width = 1920 / 1.55 ≈ 1239 units. The GUI matrix, color, enabled flag and depth are restored
/// in finally.
/// </summary>
private void OnGUI(){ if(!panel&&(!menu||playing))return;if(!menu&&!playing)return;var oldMatrix=GUI.matrix;var oldColor=GUI.color;var oldEnabled=GUI.enabled;var oldDepth=GUI.depth;try{ EnsureLibraryTheme();float scale=Mathf.Clamp(Mathf.Min(Screen.width/1000f,Screen.height/650f),.4f,1.55f);GUI.matrix=Matrix4x4.Scale(new Vector3(scale,scale,1));GUI.color=Color.white;GUI.enabled=true;GUI.depth=-70;float width=Screen.width/scale,height=Screen.height/scale;
// While collapsed, only the corner button to open the library is drawn.
if(!panel){if(CanOpenLibrary&&GUI.Button(new Rect(width-194,height-70,166,43),"录像库  [F8]",primaryStyle))OpenPanel();return;}
// A failed replay or a missing runtime gets only a notice with a single action.
Fill(new Rect(0,0,width,height),new Color(.08f,.065f,.05f,.73f));if(playing||!Ready){DrawLibraryNotice(width,height,playing?"回放已停止":"回放组件未就绪",playing?status:"请确认已安装两个回放 DLL，并使用 PEAK 3.1.0。",playing?"退出游戏":"关闭");return;}
// The 860×548 panel is centered. Coordinates inside the group are relative to its corner.
var bounds=new Rect((width-860)/2,(height-548)/2,860,548);DrawFrame(bounds);GUI.BeginGroup(bounds);try{
GUI.Label(new Rect(28,20,450,49),browsing?"打开本地录像":"录像库",titleStyle);
GUI.Label(new Rect(28,68,800,29),browsing?"选择录像 ZIP 或 .peaknet 文件":(detectedName.Length==0?"按房主昵称查找线上录像":"当前玩家  ·  "+detectedName),noteStyle);
// Close is disabled while a load or disconnect wait is pending.
if(ActionButton(new Rect(734,26,98,39),"关闭  Esc",false,!Busy))ClosePanel();if(browsing)DrawLibraryFiles();else DrawLibraryRecordings();Fill(new Rect(28,483,804,1),Local);DrawLibraryFooter();}finally{GUI.EndGroup();}}finally{GUI.matrix=oldMatrix;GUI.color=oldColor;GUI.enabled=oldEnabled;GUI.depth=oldDepth;} }
/// <summary>
/// The non-short-circuit | always draws the Search button, even when Enter fired, and Use() stops
/// Enter from reaching other controls. Only visible 66-unit rows are drawn: at scroll y=200,
/// first=3 and last=3+ceil(281/66)+1=8, capped at the row count. 18 units are reserved for the
/// scrollbar when content is taller than the viewport.
/// </summary>
private void DrawLibraryRecordings(){GUI.SetNextControlName(SearchControl);searchName=GUI.TextField(new Rect(28,108,439,40),searchName,200,fieldStyle);if(searchName.Length==0&&GUI.GetNameOfFocusedControl()!=SearchControl)GUI.Label(new Rect(40,108,411,40),"录制时的房主昵称",noteStyle);bool canSearch=!Busy&&online!=null&&!string.IsNullOrWhiteSpace(searchName);var current=Event.current;bool returnSearch=canSearch&&current.type==EventType.KeyDown&&(current.keyCode==KeyCode.Return||current.keyCode==KeyCode.KeypadEnter)&&GUI.GetNameOfFocusedControl()==SearchControl;if(ActionButton(new Rect(475,108,104,40),"查找",true,canSearch)|returnSearch){if(returnSearch)current.Use();SearchOnline();}if(ActionButton(new Rect(587,108,114,40),"我的录像",false,!Busy))SearchMyRecordings();if(ActionButton(new Rect(709,108,123,40),"刷新",false,!Busy&&scanTask==null&&searchTask==null)){RefreshLocal();if(canSearch)SearchOnline();}string message=searchMessage.Length>0?searchMessage:localMessage;if(message.Length==0)message="线上按房主昵称匹配  ·  "+libraryRows.Count+" 份录像";GUI.Label(new Rect(28,156,804,29),message,noteStyle);if(libraryRows.Count==0){Fill(new Rect(28,194,804,267),EmptyRow);GUI.Label(new Rect(52,231,750,38),(scanTask!=null||searchTask!=null)?"正在读取录像库…":"这里还没有录像",labelStyle);if(scanTask==null&&searchTask==null)GUI.Label(new Rect(52,274,740,36),"输入房主昵称查找，或浏览本地文件。",noteStyle);return;}var viewport=new Rect(28,191,804,281);float contentWidth=libraryRows.Count*66>viewport.height?viewport.width-18:viewport.width;libraryScroll=GUI.BeginScrollView(viewport,libraryScroll,new Rect(0,0,contentWidth,libraryRows.Count*66));try{int first=Mathf.Max(0,Mathf.FloorToInt(libraryScroll.y/66)),last=Mathf.Min(libraryRows.Count,first+Mathf.CeilToInt(viewport.height/66)+1);for(int index=first;index<last;index++)DrawLibraryRow(libraryRows[index],index*66,contentWidth,index%2==0);}finally{GUI.EndScrollView();}}
/// <summary>
/// While a scan runs, rows without a local file show the checking badge and no download button. A
/// local file whose GameVersion is not "3.1.0" shows the required version instead of Play. Progress
/// 0.374 shows as 37%.
/// </summary>
private void DrawLibraryRow(ReplayLibraryItem item,float y,float width,bool even){Fill(new Rect(0,y,width,61),even?EmptyRow:AlternateRow);float textWidth=width-310;string host=item.Online?.HostName??"本地录像";GUI.Label(new Rect(15,y+5,textWidth,26),host,labelStyle);string date=item.StartedUtc.ToLocalTime().ToString("yyyy/MM/dd  HH:mm:ss");GUI.Label(new Rect(15,y+31,textWidth,25),date+"   ·   "+item.RoomCode,detailStyle);bool downloading=activeDownload?.RoomCode==item.RoomCode&&activeDownload.FeatureCode==item.FeatureCode;bool scanning=item.Local==null&&scanTask!=null;Color tag=scanning?Local:item.Status==ReplayLibraryStatus.OnlineOnly?Cloud:item.Status==ReplayLibraryStatus.Downloaded?Downloaded:Local;string tagText=scanning?"检查本地":item.Status==ReplayLibraryStatus.OnlineOnly?"仅在线":item.Status==ReplayLibraryStatus.Downloaded?"已下载":"本地文件";var tagRect=new Rect(width-258,y+16,94,28);Fill(tagRect,tag);GUI.Label(tagRect,tagText,badgeStyle);var buttonRect=new Rect(width-148,y+10,134,40);if(item.Local!=null){if(item.Local.GameVersion!="3.1.0"){GUI.Label(buttonRect,"需 PEAK "+item.Local.GameVersion,badgeStyle);return;}if(ActionButton(buttonRect,"播放",true,!Busy&&downloadTask==null))SelectFile(item.Local.Path);}else if(item.Online is{} remote&&!scanning){string text=downloading?Mathf.FloorToInt((float)downloadProgress*100)+"%":"下载";if(ActionButton(buttonRect,text,false,!Busy&&downloadTask==null))DownloadOnline(remote);}}
/// <summary>
/// GetDirectoryName returns null at a drive root, so Up then does nothing. The list is drawn in
/// 40-unit rows with the same visible-row window as the library.
/// </summary>
private void DrawLibraryFiles(){if(ActionButton(new Rect(28,107,91,38),"下载目录",false,!Busy))Browse(DownloadsDirectory);if(ActionButton(new Rect(127,107,100,38),"录像目录",false,!Busy)){if(Directory.Exists(recordingsDirectory))Browse(recordingsDirectory);else status="下载第一份录像后会创建录像目录。";}if(ActionButton(new Rect(235,107,88,38),"上一级",false,!Busy&&currentDirectory.Length>0)){string parent=Path.GetDirectoryName(currentDirectory);if(parent!=null)Browse(parent);}GUI.SetNextControlName("PeakReplayFilePath");browsePath=GUI.TextField(new Rect(28,154,691,39),browsePath,fieldStyle);var current=Event.current;bool returnBrowse=!Busy&&current.type==EventType.KeyDown&&(current.keyCode==KeyCode.Return||current.keyCode==KeyCode.KeypadEnter)&&GUI.GetNameOfFocusedControl()=="PeakReplayFilePath";if(ActionButton(new Rect(728,154,104,39),"打开",true,!Busy)||returnBrowse){if(returnBrowse)current.Use();Browse(browsePath);}var browseArea=new Rect(28,207,804,264);var items=fileEntries;float contentWidth=items.Length*40>browseArea.height?browseArea.width-18:browseArea.width;fileScroll=GUI.BeginScrollView(browseArea,fileScroll,new Rect(0,0,contentWidth,items.Length*40));try{if(items.Length==0)GUI.Label(new Rect(0,0,contentWidth,38),"此处暂无录像文件。",noteStyle);int first=Mathf.Max(0,Mathf.FloorToInt(fileScroll.y/40));int last=Mathf.Min(items.Length,first+Mathf.CeilToInt(browseArea.height/40)+1);for(int index=first;index<last;index++){var item=items[index];string label=(item.Directory?"目录    ":"录像    ")+Path.GetFileName(item.Path);if(ActionButton(new Rect(0,index*40,contentWidth,36),label,false,!Busy)){if(item.Directory)Browse(item.Path);else SelectFile(item.Path);}}}finally{GUI.EndScrollView();}}
/// <summary>
/// Returning to the library rescans local files, since browsing may have changed currentDirectory.
/// The cancel button disables itself once cancellation is requested, and PollLibrary then reports
/// the cancelled download.
/// </summary>
private void DrawLibraryFooter(){if(ActionButton(new Rect(28,494,120,37),browsing?"返回录像库":"浏览文件",false,!Busy)){if(browsing){browsing=false;status="";RefreshLocal();}else{browsing=true;Browse(currentDirectory.Length>0?currentDirectory:DownloadsDirectory);}}if(downloadTask!=null){GUI.Label(new Rect(164,492,496,40),"正在下载录像…",noteStyle);if(ActionButton(new Rect(706,494,126,37),"取消下载",false,downloadCancellation?.IsCancellationRequested!=true))downloadCancellation?.Cancel();}else{string text=status.Length>0?status:"下载后的录像可离线播放";GUI.Label(new Rect(164,492,668,40),text,noteStyle);}}
/// <summary>
/// During playback the only action quits the application; otherwise it just closes the panel.
/// </summary>
private void DrawLibraryNotice(float width,float height,string title,string message,string action){var bounds=new Rect((width-564)/2,(height-228)/2,564,228);DrawFrame(bounds);GUI.Label(new Rect(bounds.x+26,bounds.y+20,512,55),title,titleStyle);GUI.Label(new Rect(bounds.x+26,bounds.y+84,512,34),message,noteStyle);if(GUI.Button(new Rect(bounds.xMax-156,bounds.yMax-66,132,40),action,primaryStyle)){if(playing)Application.Quit();else ClosePanel();}}
/// <summary>
/// Draws an offset shadow, a one-unit border, the brown body and a short amber accent at the top
/// left.
/// </summary>
private static void DrawFrame(Rect bounds){Fill(new Rect(bounds.x+3,bounds.y+7,bounds.width,bounds.height),new Color(.04f,.03f,.024f,.68f));Fill(bounds,new Color(.52f,.43f,.31f,1));Fill(new Rect(bounds.x+1,bounds.y+1,bounds.width-2,bounds.height-2),Brown);Fill(new Rect(bounds.x+28,bounds.y+1,85,3),Amber);}
/// <summary>
/// Tints the white texture with the given color, then restores GUI.color.
/// </summary>
private static void Fill(Rect bounds,Color color){var oldColor=GUI.color;GUI.color=color;GUI.DrawTexture(bounds,Texture2D.whiteTexture);GUI.color=oldColor;}
/// <summary>
/// Combines with the outer GUI.enabled, so it can never enable a button a caller has already
/// disabled.
/// </summary>
private bool ActionButton(Rect bounds,string text,bool primary,bool enabled){bool oldEnabled=GUI.enabled;GUI.enabled=oldEnabled&&enabled;bool clicked=GUI.Button(bounds,text,primary?primaryStyle:secondaryStyle);GUI.enabled=oldEnabled;return clicked;}
/// <summary>
/// Built once, with titleStyle marking completion. It is called from OnGUI, where GUI.skin is
/// available. The OS font falls back through the listed names, and each style falls back to the
/// skin font.
/// </summary>
private void EnsureLibraryTheme(){if(titleStyle!=null)return;libraryFont=Font.CreateDynamicFontFromOSFont(new[]{"Microsoft YaHei UI","Microsoft YaHei","Arial"},22);labelStyle=Label(23,Cream);titleStyle=Label(38,Cream,FontStyle.Bold);detailStyle=Label(16,Muted);noteStyle=Label(18,Muted);badgeStyle=Label(17,Cream,FontStyle.Bold);badgeStyle.alignment=TextAnchor.MiddleCenter;primaryStyle=ButtonStyle(Amber,new Color(.99f,.83f,.54f),Brown);secondaryStyle=ButtonStyle(new Color(.36f,.30f,.24f),new Color(.49f,.39f,.29f),Cream);fieldStyle=new GUIStyle(GUI.skin.textField){font=libraryFont??GUI.skin.font,fontSize=19,richText=false,alignment=TextAnchor.MiddleLeft,padding=new RectOffset(11,10,0,0),border=new RectOffset(),normal=new GUIStyleState{background=Swatch(EmptyRow),textColor=Cream},focused=new GUIStyleState{background=Swatch(AlternateRow),textColor=Cream},hover=new GUIStyleState{background=Swatch(AlternateRow),textColor=Cream},active=new GUIStyleState{background=Swatch(AlternateRow),textColor=Cream}};}
/// <summary>
/// Rich text is off, so nicknames and paths show literally. Long text is clipped, not wrapped.
/// </summary>
private GUIStyle Label(int size,Color color,FontStyle fontStyle=FontStyle.Normal)=>new GUIStyle(GUI.skin.label){font=libraryFont??GUI.skin.font,fontSize=size,fontStyle=fontStyle,richText=false,wordWrap=false,clipping=TextClipping.Clip,alignment=TextAnchor.MiddleLeft,padding=new RectOffset(),normal=new GUIStyleState{textColor=color}};
private GUIStyle ButtonStyle(Color fill,Color hover,Color text){var normal=new GUIStyleState{background=Swatch(fill),textColor=text};var highlight=new GUIStyleState{background=Swatch(hover),textColor=text};return new GUIStyle(GUI.skin.button){font=libraryFont??GUI.skin.font,fontSize=18,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,richText=false,wordWrap=false,padding=new RectOffset(7,7,0,0),border=new RectOffset(),clipping=TextClipping.Clip,normal=normal,hover=highlight,active=highlight,focused=highlight};}
/// <summary>
/// Makes a 1×1 texture that is not saved and not readable after Apply. It is tracked for later
/// destruction.
/// </summary>
private Texture2D Swatch(Color color){var texture=new Texture2D(1,1,TextureFormat.RGBA32,false){hideFlags=HideFlags.HideAndDontSave};texture.SetPixel(0,0,color);texture.Apply(false,true);libraryTextures.Add(texture);return texture;}
/// <summary>
/// Destroys the dynamic font and every swatch texture, then empties the list.
/// </summary>
private void DisposeLibraryTheme(){if(libraryFont)Destroy(libraryFont);foreach(var texture in libraryTextures)Destroy(texture);libraryTextures.Clear();}
}
}
