/*
 * Holds the studio's editing state (session, selection, cursor, zoom, spectral, export and
 * loudness-match settings, undo/redo stacks) and exposes it as observable properties for the UI.
 * RefreshAnalysis computes an amplitude report of the selected track in the background after a
 * short debounce, cancelling any older request. A long list of Can* properties gates each command,
 * mostly on Locked plus whether any clip or a selected clip exists. The constructor loads
 * settings, favorites and recent documents, creates and subscribes to the transport, and
 * optionally starts a 60-second autosave ticker.
 */
using System.Collections.Immutable;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Effects;
using WaveStudio.Core.IO;
using WaveStudio.Core.Metering;
using WaveStudio.Core.Model;
using WaveStudio.Core.Navigation;
using WaveStudio.Core.Recording;
using WaveStudio.Core.Spectral;
using WaveStudio.Core.Settings;
using WaveStudio.Core.Export;

namespace WaveStudio.Core.Studio;

public sealed partial class StudioController:ObservableObject,IDisposable{
    /// <summary>
    /// The cached amplitude report for the analysis panel, with its in-progress flag and failure
    /// text, each surfaced through a notifying property.
    /// </summary>
    private WaveStudio.Core.Metering.AmplitudeReport analysisReport;
    private bool analysisCalculating;
    private string analysisFailure;
    /// <summary>
    /// Fingerprint of the last analysis request; RefreshAnalysis returns early when a new request
    /// yields the same key.
    /// </summary>
    private string analysisKey;
    /// <summary>
    /// Token for the latest analysis job; replaced on each new request after the previous one is
    /// cancelled.
    /// </summary>
    private System.Threading.CancellationTokenSource analysisCancellation;
    private readonly WaveStudio.Core.Audio.IAudioPlatform platform;
    private readonly WaveStudio.Core.Studio.IUiDispatcher dispatcher;
    private readonly WaveStudio.Core.Studio.IUserInteraction interaction;
    private readonly WaveStudio.Core.Effects.FavoritesStore favoritesStore;
    private readonly UiTicker autosaveTimer;
    private Guid? selectedId;
    private Guid? selectedLaneId;
    private ClosedRange? selection;
    private ClosedRange? freqSelection;
    private double cursor;
    private bool loop;
    private AudioData clipboard;
    private EffectPreset chosenEffect;
    private bool showAnalysis,showTimePitch,showExport,exportSelection,exportSelectedTrack,showMatchLoudness;
    private TimelineTool timelineTool;
    private ImmutableDictionary<Guid,SpectrogramEntry> spectrograms=ImmutableDictionary<Guid,SpectrogramEntry>.Empty;
    private readonly HashSet<Guid> spectrogramJobs=[];
    private SpectralTool spectralTool;
    private SpectralDisplay spectralDisplay=new();
    private Guid? spectralMaskTrackId;
    private double spectralBrushSize=24,spectralAttenuation=40;
    private SpectralMask spectralMask=new();
    private NoiseProfile noiseProfile;
    private double noiseStrength=0.6;
    private bool spectralView;
    private double timeSemitones,timeRate=1;
    private double amplitudeZoom=1;bool metronome;
    private ZoomFocus zoomFocus;bool showEnvelopes,snapping=true,showBrowser=true,showInspector=true,showAutoDuck,exportNormalize=true,exportDither=true;
    private ImmutableArray<EffectFavorite> favorites=ImmutableArray<EffectFavorite>.Empty;
    private ImmutableArray<string> recentDocuments=ImmutableArray<string>.Empty;
    private int inspectorTab;
    private IReadOnlyList<AudioDevice> inputDevices=[],outputDevices=[];
    private ExportFormat exportFormat;
    private LoudnessTarget exportLoudness=LoudnessTarget.Peak;
    private ExportSampleRate exportSampleRate=ExportSampleRate.Hz48000;
    private EffectsSheet? effectsSheet;
    private ImmutableDictionary<Guid,WaveStudio.Core.Export.LoudnessMatch.Entry> matchEntries=ImmutableDictionary<Guid,WaveStudio.Core.Export.LoudnessMatch.Entry>.Empty;
    private LoudnessTarget matchTarget=LoudnessTarget.Podcast;
    private bool matchMeasuring,matchProcessAudio;
    private CancellationTokenSource matchCancellation;
    public Core.Navigation.NavigationViewport Viewport{get;set;}=new();
    private TrimDrag? trimDrag;
    private (Guid Lane,int From)? laneDragOrigin;
    private StudioSettings settings;
    private WaveStudio.Core.Model.Session session=new();
    private double zoom=1;
    bool busy,dirty;string status=Loc.L("Готово#ready"),error,projectPath;
    private Guid recoveryGeneration=Guid.NewGuid();
    bool recordArmed;
    CancellationTokenSource countdown;
    private ImmutableArray<string> undoNames=ImmutableArray<string>.Empty,redoNames=ImmutableArray<string>.Empty;
    private double gainAmount=3;
    private EditorMode editorMode=EditorMode.Multitrack;
    /// <summary>
    /// Each entry pairs the session as it was before an edit with the edit's display name.
    /// </summary>
    private readonly List<(WaveStudio.Core.Model.Session Before,string Name)> undoStack=[],redoStack=[];
    private PunchPlan recordPlan=new(0,null,null);
    private (Guid Id,double Start,Guid? LaneId,int Color)? dragOrigin;
    private int editCounter,autosavedCounter;
    private bool autosaveInFlight;
    /// <summary>
    /// Count of outstanding background work; HasPendingWork reports whether it is above zero.
    /// </summary>
    private int pendingWork;
    public const int RecentLimit=10;
    public const int RackLimit=8;
    private BatchProcessing batch;
    private ClipEdge? gestureTrim;
    private bool gestureSelecting,gestureMoving,laneSelecting;
    public AmplitudeReport AnalysisReport{
        get=>analysisReport;
        private set=>Set(ref analysisReport,value);
    }
    public bool AnalysisCalculating{
        get=>analysisCalculating;
        private set=>Set(ref analysisCalculating,value);
    }
    public string AnalysisFailure{
        get=>analysisFailure;
        private set=>Set(ref analysisFailure,value);
    }
    /// <summary>
    /// Follows selection, so RefreshAnalysis raises a change for it on every call, even when the
    /// report itself is unchanged.
    /// </summary>
    public string AnalysisScope=>selection is null?Loc.L("Весь клип"):Loc.L("Выделение");
    /// <summary>
    /// Measures levels with integrated loudness over whatever audio is passed, here a rendered and
    /// sliced track.
    /// </summary>
    public static AmplitudeReport Analyze(AudioData audio)=>AmplitudeReport.Analyze(audio,Loudness.Integrated);
    /// <summary>
    /// Starts a debounced background analysis of the selected track's rack-rendered audio, limited
    /// to the selection's frames when there is a selection.
    /// </summary>
    private void RefreshAnalysis(){
        OnPropertyChanged(nameof(AnalysisScope));
        // Hiding the panel clears the key so reopening it recomputes, and it stops any running
        // job.
        if(!showAnalysis){
            analysisKey=null;
            analysisCancellation?.Cancel();
            return;
        }
        Track track=SelectedTrack;
        FrameRange? range=track?.Frames(selection);
        // The key changes when the track revision, any rack effect's hash, the bypass flag or the
        // frame range changes; with no track it is "none", so repeated calls with nothing selected
        // only run once.
        string key=track is null?"none":$"{track.Revision}-{string.Join(",",track.Rack.Select(s=>s.GetHashCode()))}-{track.RackBypassed}-{range}";
        if(key==analysisKey)return;
        analysisKey=key;
        // The older job is cancelled before the new token is stored, so only the newest request
        // can publish a result.
        analysisCancellation?.Cancel();
        var cancellation=new CancellationTokenSource();
        analysisCancellation=cancellation;
        Launch(async()=>{
            // Waits 180 ms first; a newer call within that window cancels this delay and this job
            // exits silently.
            try{await dispatcher.Delay(TimeSpan.FromMilliseconds(180),cancellation.Token);}
            catch(OperationCanceledException){return;}
            // A missing track or an empty frame range clears the report and the calculating
            // flag.
            if(track is null||range is not {IsEmpty:false} frames){
                // Clears the report but leaves AnalysisFailure unchanged.
                AnalysisReport=null;
                AnalysisCalculating=false;
                return;
            }
            AnalysisCalculating=true;
            AnalysisFailure=null;
            try{
                // Rendering through the rack and slicing to the frame bounds run off the UI thread
                // inside Background.
                var report=await Background(()=>Analyze(RackRenderer.Render(track).Slice(frames.Lower,frames.Upper)));
                // A job cancelled while it was rendering discards its result so it cannot
                // overwrite a newer request's state.
                if(cancellation.IsCancellationRequested)return;
                AnalysisReport=report;
            }
            catch(Exception e){
                // Failures of a cancelled job are dropped as well; otherwise the error text
                // replaces the report.
                if(cancellation.IsCancellationRequested)return;
                AnalysisFailure=Describe(e);
                AnalysisReport=null;
            }
            // Left set when cancelled, since the newer job owns the calculating flag.
            if(!cancellation.IsCancellationRequested)AnalysisCalculating=false;
        });
    }
    /// <summary>
    /// HasClips means the session has any track; HasClip means one is selected.
    /// </summary>
    bool HasClips=>!session.Tracks.IsEmpty;
	    bool HasClip=>SelectedTrack is not null;
	    public bool CanNewProject=>!Locked;
	    public bool CanOpen=>!Locked;
	    public bool CanSave=>!Locked;
	    public bool CanExport=>!Locked && HasClips;
    public bool CanUndo=>!undoNames.IsEmpty && !Locked;
    /// <summary>
    /// Names the most recent undo entry, or an empty name when there is none.
    /// </summary>
    public string UndoTitle=>Loc.L("Отменить {0}",undoNames.IsEmpty?"":undoNames[^1]);
    public bool CanRedo=>!redoNames.IsEmpty && !Locked;
    public string RedoTitle=>Loc.L("Повторить {0}",redoNames.IsEmpty?"":redoNames[^1]);
    public bool CanCopy=>!Locked && HasClip;
    public bool CanPaste=>!Locked && clipboard!=null;
    public bool CanSelectAll=>!Locked && HasClip;
    public bool CanNewLane=>!Locked && session.Lanes.Length<Session.MaxLanes;
    public bool CanSplit=>!Locked && HasClip;
    public bool CanDuplicateClip=>!Locked && HasClip && session.CanAddClip;
    public bool CanDuplicateLane=>!Locked && selectedLaneId is not null && session.CanAddLane;
    public bool CanRemoveClip=>!Locked && HasClip;
    public bool CanMoveLaneUp=>CanMoveLane(selectedLaneId,-1);
    public bool CanMoveLaneDown=>CanMoveLane(selectedLaneId,1);
    public bool CanToggleAutoCrossfade=>!Locked;
    public bool AutoCrossfade=>session.AutoCrossfade;
    public bool CanSetEssentialType=>!Locked && HasClip;
    public bool CanResetEssentialSound=>!Locked && SelectedTrack?.EssentialSound!=null;
    public bool CanOpenAutoDuck=>!Locked && HasClip && session.Tracks.Length>=2;
    public bool CanClearEnvelopes=>!Locked && HasClip;
    public bool CanBounce=>!Locked && HasClips;
    public bool CanSwitchMode=>!Locked;
    /// <summary>
    /// Timeline zoom is bounded between 1 and 32.
    /// </summary>
    public bool CanZoomIn=>zoom<32;
    public bool CanZoomOut=>zoom>1;
    public bool CanZoomToSelection=>selection is not null || HasClip;
    /// <summary>
    /// The upper bound is the last entry of NavigationMath.AmplitudeZooms.
    /// </summary>
    public bool CanAmplitudeZoomIn=>amplitudeZoom<NavigationMath.AmplitudeZooms[^1];
    public bool CanAmplitudeZoomOut=>amplitudeZoom>1;
    public bool CanShowSpectralTools=>spectralView && editorMode!=EditorMode.Mixer;
    public bool CanToggleEnvelopes=>editorMode!=EditorMode.Mixer;
    public bool CanAddMarker=>!Locked && HasClips;
    public bool CanExportMarkerRanges=>!Locked && HasClips && session.Markers.Any(m=>m.End is not null);
    public bool CanExportMarkerCsv=>!Locked && !session.Markers.IsEmpty;
    public bool CanGoToMarker=>!Locked;
    public bool CanEdit=>!Locked && HasClip;
    public bool CanApplyEffect=>!Locked && HasClip;
    public bool CanReduceNoise=>!Locked && HasClip && noiseProfile is not null;
    public bool CanMatchLoudness=>!Locked && HasClips;
    public bool CanTimePitch=>!Locked && HasClip;
    public bool CanRepairSpectral=>!Locked && HasClip && HasSpectralSelection;
    public bool CanApplyChannelOperation=>!Locked && HasClip;
    public bool CanScanDiagnostics=>!Locked && HasClip;
    public bool CanFixSelectedFindings=>!Locked && !Diagnostics.Selected.IsEmpty;
    public bool CanFixAllFindings=>!Locked && !Diagnostics.Findings.IsEmpty;
    public bool CanClearSpectralMask=>SpectralMaskActive;
    public bool CanSaveFavorite=>!Locked && SelectedTrack?.Rack.IsEmpty==false;
    public bool CanApplyFavorite=>!Locked && HasClip;
    public bool CanManageFavorites=>!Locked;
    public bool CanBatch=>!Locked;
    public bool CanAddRackEffect=>!Locked && SelectedTrack is {} track && track.Rack.Length<RackLimit;
    public bool CanFlattenRack=>!Locked && SelectedTrack is {Rack.IsEmpty:false,RackBypassed:false};
    public bool CanGenerate=>!Locked;
    public bool CanInsertSilence=>!Locked && HasClip;
    public bool CanSeekToStart=>!Locked;
    /// <summary>
    /// Stop and Record stay usable while recording is armed even if the controller is busy, so an
    /// armed take can be finished or cancelled.
    /// </summary>
    public bool CanStop=>!busy || recordArmed;
    public bool CanPlay=>!Locked && HasClips;
    public bool CanRecord=>!busy || recordArmed;
    public bool CanToggleLoop=>!Locked;
    public string PlayButtonTitle=>Transport.Playing?Loc.L("Пауза"):Loc.L("Воспроизвести");
    /// <summary>
    /// Three states: finishing a running recording, recording from the microphone, or punch-in into
    /// the selected range when a selection exists.
    /// </summary>
    public string RecordButtonTitle=>Transport.Recording?Loc.L("Завершить запись"):selection is null?Loc.L("Записать с микрофона"):Loc.L("Панч-ин: записать в выделенный диапазон");
    public void OpenExport()=>ShowExport=true;
    public void OpenMatchLoudness()=>ShowMatchLoudness=true;
    public void ShowDiagnosticsPanel(){ShowInspector=true;InspectorTab=2;}
    public void OpenProcessingSheet(ProcessingSheet sheet){Error=null;Diagnostics.Sheet=sheet;}
    public void OpenAutoDuck(Guid? clip=null){if(clip is {} id)SelectedId=id; ShowAutoDuck=true;}
    public void ClearEnvelopes(){if(selectedId is {} id)ClearEnvelopes(id);}
    public void SetSelectedLaneColor(int color){if(selectedLaneId is {} id)SetLaneColor(id,color);}
    public void OpenEffectsSheet(EffectsSheet sheet)=>EffectsSheet=sheet;
    public static IReadOnlyList<string> LaneColorNames=>[Loc.L("Зелёный"),Loc.L("Голубой"),Loc.L("Оранжевый"),Loc.L("Красный"),Loc.L("Лавандовый"),Loc.L("Жёлтый"),Loc.L("Бирюзовый"),Loc.L("Пурпурный")];
    /// <summary>
    /// Stops the transport first, then selects the clip and drops the time selection.
    /// </summary>
    public void SelectClip(Guid id){Stop();SelectedId=id;Selection=null;}
    public void OpenClipInWaveform(Guid id){SelectedId=id;SwitchMode(EditorMode.Waveform);}
    public void RenameClip(Guid id,string name){
        // Only spaces and tabs are trimmed; an empty name, unknown clip or unchanged name returns
        // without calling ChangeTrack.
        string value=name.Trim([' ','\t']);
        if(value.Length==0||session.TrackWithId(id) is not {} target||value==target.Name)return;
        ChangeTrack(id,Loc.L("Название клипа"),t=>t with{Name=value});
    }
    public void SetClipStart(Guid id,double start){
        // Non-finite starts and a start equal to the current one return early.
        if(!double.IsFinite(start)||session.TrackWithId(id) is {} target&&target.Start==start)return;
        ChangeTrack(id,Loc.L("Сдвиг клипа"),t=>t with{Start=start});
    }
    /// <summary>
    /// Non-finite input becomes 0 dB, then the value is clamped to Lane.GainRange.
    /// </summary>
    public void SetClipGain(Guid id,double gainDB)=>ChangeTrack(id,Loc.L("Громкость клипа"),t=>t with{GainDB=Math.Clamp(double.IsFinite(gainDB)?gainDB:0,Lane.GainRange.Lower,Lane.GainRange.Upper)});
    /// <summary>
    /// Non-finite pan becomes centre; the rest is clamped to -1..1, so 1.7 becomes 1.
    /// </summary>
    public void SetClipPan(Guid id,double pan)=>ChangeTrack(id,Loc.L("Панорама клипа"),t=>t with{Pan=Math.Clamp(double.IsFinite(pan)?pan:0,-1,1)});
    public void SetClipMuted(Guid id,bool muted)=>ChangeTrack(id,muted?Loc.L("Выключение клипа"):Loc.L("Включение клипа"),t=>t with{Muted=muted});
    public void ToggleLaneMute(Guid id)=>ChangeLane(id,Loc.L("Выключение дорожки"),l=>l with{Muted=!l.Muted});
    public void ToggleLaneSolo(Guid id)=>ChangeLane(id,Loc.L("Соло"),l=>l with{Solo=!l.Solo});
    public void SetLaneGain(Guid id,double gainDB)=>ChangeLane(id,Loc.L("Громкость дорожки"),l=>l with{GainDB=gainDB});
    public void SetLanePan(Guid id,double pan)=>ChangeLane(id,Loc.L("Панорама дорожки"),l=>l with{Pan=pan});
    public void RenameLane(Guid id,string name){
        string value=name.Trim([' ','\t']);
        if(value.Length==0||session.LaneIndex(id) is not {} index||value==session.Lanes[index].Name)return;
        ChangeLane(id,Loc.L("Название дорожки"),l=>l with{Name=value});
    }
    /// <summary>
    /// Each of these selects the lane first and then runs the overload that acts on the current
    /// lane selection.
    /// </summary>
    public void NewLaneBelow(Guid id){SelectLane(id,false);NewLane();}
    public void DuplicateLane(Guid id){SelectLane(id,true);DuplicateLane();}
    public void RemoveLane(Guid id){SelectLane(id,true);RemoveLane();}
    public void ShowLaneEffects(Guid laneId){
        // Selects the lane's first clip, if any, so the inspector shows effects for a clip on that
        // lane.
        if(session.Clips(laneId).FirstOrDefault() is {} clip)SelectedId=clip.Id;
        SelectLane(laneId,true);ShowInspector=true;InspectorTab=0;
    }
    public string SelectionScopeText=>selection is null?Loc.L("Весь клип"):Loc.L("Выделенный фрагмент");
    public static string PeakText(Track track){
	        // Uses the highest stored peak, treating default or empty peaks as 0; a peak of 0.5
	        // gives 20·log10(0.5) ≈ -6.0 dBFS, and 0 gives minus infinity.
	        float peak=track.Peaks.IsDefaultOrEmpty?0:track.Peaks.Max();
	        return peak>0?Fmt.F(20*Math.Log10(peak),1)+" dBFS":"−∞ dBFS";
	    }
	    /// <summary>
	    /// True when any peak exceeds 1.0, that is, above full scale.
	    /// </summary>
	    public static bool PeakOver(Track track)=>!track.Peaks.IsDefaultOrEmpty&&track.Peaks.Max()>1;
	    public string ClipSummary(Track track){
	        Lane? lane=session.LaneFor(track);
	        return lane is null?Loc.L("Клип  ·  {0}  ·  стерео",Texts.TimeLabel(track.Audio.Duration)):Loc.L("Клип на дорожке «{0}»  ·  {1}  ·  стерео",lane.Name,Texts.TimeLabel(track.Audio.Duration));
	    }
	    /// <summary>
	    /// Values within 0.005 of zero read as centre; -0.25 becomes "L25".
	    /// </summary>
	    public static string PanLabel(double pan)=>Math.Abs(pan)<0.005?"C":(pan<0?"L":"R")+Fmt.F(Math.Abs(pan)*100,0);
    /// <summary>
    /// Only exactly zero reads as centre; 0.3 becomes "R 30%".
    /// </summary>
    public static string PanText(double pan)=>pan==0?Loc.L("Центр"):(pan<0?"L":"R")+" "+Fmt.F(Math.Abs(pan)*100,0)+"%";
    /// <summary>
    /// Values with magnitude under 10 are rounded to two decimals, larger ones to whole numbers,
    /// then clamped to the parameter's range: 3.14159 gives 314.159, rounded and divided back to
    /// 3.14.
    /// </summary>
    public static double RoundedParameterValue(EffectParameter parameter,double value)=>parameter.Clamped(Num.Rounded(value*(Math.Abs(value)<10?100:1))/((Math.Abs(value)<10)?100:1));
    public static string Decibels(double value)=>Fmt.Signed(value,1)+" dB";
    /// <summary>
    /// Settings are loaded before the transport is created because the transport's input and output
    /// devices are taken from them; export defaults load after the transport is wired.
    /// </summary>
    public StudioController(IAudioPlatform platform,IUiDispatcher dispatcher,IUserInteraction interaction,StudioPaths paths=null,bool autosave=true){
        this.platform=platform;
        this.dispatcher=dispatcher;
        this.interaction=interaction;
        Paths=paths??StudioPaths.Default;
        settings=StudioSettings.Load(Paths.Settings);
        favoritesStore=new FavoritesStore(Paths.Favorites);
        // Favorites that cannot be read for these error types fall back to an empty list; other
        // exceptions propagate out of the constructor.
        try{favorites=favoritesStore.Load();}
        catch(Exception e) when(e is StudioException or System.IO.IOException or UnauthorizedAccessException){
            favorites=ImmutableArray<EffectFavorite>.Empty;
        }
        recentDocuments=LoadRecent();
        Diagnostics=new DiagnosticsState();
        // Any change in diagnostics state re-raises the derived command properties, such as the
        // fix-findings gates.
        Diagnostics.PropertyChanged+=(_,_)=>RaiseDerived();
        Transport=platform.CreateTransport(dispatcher);
        Transport.InputDevice=settings.InputDevice;
        Transport.OutputDevice=settings.OutputDevice;
        Transport.RecordingFinished+=FinishRecording;
        Transport.Failed+=e=>Error=Describe(e);
        // When playback ends, the cursor moves to the position the transport reports.
        Transport.PlaybackFinished+=position=>{
            Cursor=position;
            Status=Loc.L("Воспроизведение завершено");
        };
        Transport.PropertyChanged+=TransportChanged;
        LoadExportDefaults();
        // With autosave off, autosaveTimer stays null and no periodic save runs.
        if(autosave)autosaveTimer=new UiTicker(dispatcher,TimeSpan.FromSeconds(60),Autosave);
    }
    public IAudioTransport Transport{get;}
    public IAudioDevices Devices=>platform.Devices;
    public string PlatformName=>platform.Name;
    public WaveStudio.Core.Studio.StudioPaths Paths{get;}
    public DiagnosticsState Diagnostics{get;}
    /// <summary>
    /// True while pendingWork is above zero.
    /// </summary>
    public bool HasPendingWork=>pendingWork>0;
}
