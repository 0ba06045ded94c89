// Stand-in for FMOD and its Unity runtime, which need a sound device: sounds are WAV files read for
// their length, and a channel prints what it plays and counts as playing for that length.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FMOD
{
public enum RESULT { OK, ERR_FILE_NOTFOUND, ERR_FORMAT }
[Flags] public enum MODE:uint { LOOP_OFF=1, _2D=8 }
public enum TIMEUNIT { MS=1 }
public struct ChannelGroup {}
public struct System
{
  /// <summary>Reads the RIFF chunks for the byte rate and the data size; anything else is ERR_FORMAT.</summary>
  public RESULT createSound(string name,MODE mode,out Sound sound)
  {
    sound=default(Sound);if(!File.Exists(name))return RESULT.ERR_FILE_NOTFOUND;
    byte[] b=File.ReadAllBytes(name);uint rate=0;
    if(b.Length<12 || Encoding.ASCII.GetString(b,0,4)!="RIFF" || Encoding.ASCII.GetString(b,8,4)!="WAVE")return RESULT.ERR_FORMAT;
    for(long i=12,size;i+8<=b.Length;i+=8+size+(size&1))
    {
      string id=Encoding.ASCII.GetString(b,(int)i,4);size=BitConverter.ToUInt32(b,(int)i+4);
      if(id=="fmt " && size>=12)rate=BitConverter.ToUInt32(b,(int)i+16);
      else if(id=="data" && rate>0){sound=new Sound(name,(uint)(size*1000/rate));return RESULT.OK;}
    }
    return RESULT.ERR_FORMAT;
  }
  public RESULT playSound(Sound sound,ChannelGroup channelgroup,bool paused,out Channel channel){channel=new Channel(new Playback{Sound=sound,Paused=true});if(!paused)channel.setPaused(false);return RESULT.OK;}
}
public struct Sound
{
  internal readonly string Path;internal readonly uint Length;
  internal Sound(string path,uint length){Path=path;Length=length;}
  public RESULT getLength(out uint length,TIMEUNIT lengthtype){length=Length;return RESULT.OK;}
  /// <summary>
  /// Does nothing here, whereas in FMOD release frees the sound and its handle stops being valid.
  /// </summary>
  public RESULT release(){return RESULT.OK;}
}
sealed class Playback { internal Sound Sound;internal bool Paused,Stopped;internal float Volume=1;internal long Started; }
public struct Channel
{
  Playback playback;
  internal Channel(Playback playback){this.playback=playback;}
  public bool hasHandle(){return playback!=null;}
  public void clearHandle(){playback=null;}
  public RESULT stop(){playback.Stopped=true;return RESULT.OK;}
  /// <summary>
  /// The mode is ignored here, whereas FMOD applies it to the channel.
  /// </summary>
  public RESULT setMode(MODE mode){return RESULT.OK;}
  public RESULT setVolume(float volume){playback.Volume=volume;return RESULT.OK;}
  public RESULT setPaused(bool paused)
  {
    if(playback.Paused && !paused){playback.Started=Environment.TickCount64;Console.WriteLine("playing "+Path.GetFileName(playback.Sound.Path)+" at volume "+playback.Volume.ToString("0.00",CultureInfo.InvariantCulture));}
    playback.Paused=paused;return RESULT.OK;
  }
  public RESULT isPlaying(out bool isplaying){isplaying=!playback.Stopped && (playback.Paused || Environment.TickCount64-playback.Started<playback.Sound.Length);return RESULT.OK;}
}
}

namespace FMODUnity
{
/// <summary>
/// Always returns a default handle here, not the initialized core system that FMOD's RuntimeManager
/// returns.
/// </summary>
public static class RuntimeManager { public static FMOD.System CoreSystem{get{return default(FMOD.System);}} }
}
