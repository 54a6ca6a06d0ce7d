/*
 * Scores voice activity in 16-bit PCM windows with an ONNX model. It carries the model's recurrent
 * state and the last 64 input values between calls, so windows must arrive in stream order. After
 * any exception it stops running the model and scores every window as 1.
 */
using NorneVik.Core;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
namespace NorneVik.Platform;
public sealed class SileroVoiceDetector : IVoiceDetector, IDisposable {
  private readonly InferenceSession _session;
  private float[] _state = new float[256]; private readonly float[] _context = new float[64];
  public bool Failed {get;private set;}
  public SileroVoiceDetector(){using var o=new SessionOptions();o.IntraOpNumThreads=1;o.InterOpNumThreads=1;_session=new InferenceSession(Path.Combine(AppContext.BaseDirectory,"Assets","silero-vad","silero_vad.onnx"),o);}
  /// <summary>
  /// Input is the 64 carried values followed by the window scaled to [-1, 1); a window shorter than
  /// 512 samples leaves trailing zeros, and a longer one is cut at 512.
  /// </summary>
  public float VoiceScore(short[] window){if(Failed)return 1;try{var input=new float[576];Array.Copy(_context,input,64);for(var i=0;i<Math.Min(512,window.Length);i++)input[64+i]=window[i]/32768f;
  using var outputs=_session.Run(new[]{NamedOnnxValue.CreateFromTensor("input",new DenseTensor<float>(input,new[]{1,576})),NamedOnnxValue.CreateFromTensor("state",new DenseTensor<float>(_state,new[]{2,1,128})),NamedOnnxValue.CreateFromTensor("sr",new DenseTensor<long>(new long[]{SpeechGate.SampleRate},Array.Empty<int>()))});
  // The last 64 of the 576 input values become the context for the next call.
  var score=outputs.First(x=>x.Name=="output").AsTensor<float>().First();_state=outputs.First(x=>x.Name=="stateN").AsTensor<float>().ToArray();Array.Copy(input,512,_context,0,64);return score;}
  catch(Exception e){Failed=true;Log.Error("SpeechGate","Detector failed; keeping subsequent audio: "+e.GetType().Name);return 1;}}
  public void Dispose()=>_session.Dispose();
}
