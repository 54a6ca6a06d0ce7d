/*
 * Runs every call through a chain of tasks, so each starts only after the one queued before it
 * finishes. Fed PCM passes through the optional gate into two buffers: an outbox that Drain(true)
 * empties for sending, and a local copy that Finish returns. After Finish or Discard closes it,
 * Feed does nothing and Finish returns empty arrays.
 */
using NorneVik.Core;
namespace NorneVik.Platform;
// Input and DSP for one dictation. Feed/Drain communicate capture and UI while Finish/Discard decide its fate; every operation runs on one DSP task, with detector and output streams owned by that task.
internal sealed class SpeechGateAudio {
  private readonly object _sync=new();private Task _work=Task.CompletedTask;private IVoiceDetector? _detector;private SpeechGate? _gate;private SpeechGate.Nudge? _nudge;
  private bool _quiet,_closed;
  private readonly MemoryStream _passed=new(),_outbox=new();private int _inputBytes;
  public int PrefixBytes{get;}
  public SpeechGateAudio(double now,bool speaking,int prefixBytes,IVoiceDetector? detector){PrefixBytes=prefixBytes;_detector=detector;_gate=detector==null?null:new SpeechGate(detector,now,speaking);}
  /// <summary>
  /// The lock covers only the swap of _work, so calls run in the order they were queued.
  /// </summary>
  private Task<T> Queue<T>(Func<Task<T>> action){lock(_sync){var prior=_work;var task=Task.Run(async()=>{await prior;return await action();});_work=task;return task;}}
  /// <summary>
  /// _inputBytes counts raw input even when the gate drops some of it; FinishCaptured uses it to
  /// skip audio already fed.
  /// </summary>
  private Task FeedCore(byte[] pcm,double now){var gate=_gate;_inputBytes+=pcm.Length;var filtered=gate==null?pcm:SpeechGate.Pcm(gate.Ingest(SpeechGate.Samples(pcm),now));
    _passed.Write(filtered);_outbox.Write(filtered);_nudge=gate?.Tick(now);_quiet=gate?.IsQuiet??false;return Task.CompletedTask;}
  public Task Feed(byte[] pcm,double now)=>Queue(async()=>{if(!_closed)await FeedCore(pcm,now);return true;});
  public Task<(byte[] Pcm,SpeechGate.Nudge Nudge,bool Quiet)> Drain(bool send)=>Queue(()=>{var pending=send?_outbox.ToArray():[];if(send)_outbox.SetLength(0);return Task.FromResult((pending,_nudge!,_quiet));});
  public Task<(byte[] Data,byte[] Local)> Finish(byte[] pcm,double now)=>Queue(()=>FinishCore(pcm,now));
  private async Task<(byte[] Data,byte[] Local)> FinishCore(byte[] pcm,double now){if(_closed)return([],[]);await FeedCore(pcm,now);
    var gate=_gate;if(gate!=null){var tail=SpeechGate.Pcm(gate.Flush());_passed.Write(tail);_outbox.Write(tail);}
    var result=(_outbox.ToArray(),_passed.ToArray());_outbox.SetLength(0);_passed.SetLength(0);Close();return result;}
  public Task<(byte[] Data,byte[] Local)> FinishCaptured(byte[] wav,double now)=>Queue(async()=>{
    // The WAV holds a 44-byte header, then the prefix, then the captured PCM, so what remains
    // after skipping is audio not yet fed. For example, with a 3200-byte prefix and 64000 bytes
    // fed, 67244 bytes are skipped.
    var pcm=wav.Skip(44+PrefixBytes+_inputBytes).ToArray();var (data,local)=await FinishCore(pcm,now);
    // The local WAV puts the raw prefix in front of the gated audio.
    var prefix=wav.Skip(44).Take(PrefixBytes);return (data,AudioRecorder.WavFile([..prefix,..local]));});
  public Task Discard()=>Queue(()=>{Close();return Task.FromResult(true);});
  private void Close(){if(_closed)return;_closed=true;_detector?.Dispose();_detector=null;}
}
