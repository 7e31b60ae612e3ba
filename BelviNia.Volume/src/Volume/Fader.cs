/*
 * Steps an audio level from its current value to a target over a given number of seconds, in 100
 * ms increments. It works either on a device part through Program's percentage helpers or on an
 * application session through its simple volume interface. Each step asks Program for the current
 * target under Name and stops early when another command has changed it, so the newer command
 * wins.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Threading;

using System.Xml.Serialization;

using BelviNia.Audio;


namespace BelviNia.Volume
{
    class Fader
    {
        IAudioSessionControl2 _control;
        public IAudioSessionControl2 Control { set { _control = value; } }
        IPart _part;
        public IPart Part { set { _part = value; } }
        public float Seconds { get; set;}
        public float Volume { get; set;}
        public string Name { get; set;}

        // Newly added to target either the control or a volume control part
        public void FadePart()
        {
            IAudioVolumeLevel vol = Program.GetVolumeObject(_part);
            if (vol == null)
                return;
            float level = Program.GetVolumeLevelAsPercentage(vol);
            float targetLevel = Volume;
            // This is the change per step at ten steps a second: fading from 20 to 80 over 3
            // seconds gives 60 / 30 = 2 points per step. With Seconds of 0 the loop never runs and
            // the level jumps straight to the target.
            float deltaVol = (targetLevel - level) / (this.Seconds * 10);

            for (float ftimer = 0; ftimer < Seconds; ftimer += 0.1f)
            {
                level += deltaVol;

                // Test for cancellation of the fade by another command
                float? target = Program.GetTargetVolume(Name);
                // Compares the stored target with this fader's own target. A difference above 0.1
                // means a newer command took over, so the fade stops without touching the level
                // again.
                if (target != null && Math.Abs((float)target - Volume) > 0.1)
                    return;

                Program.SetVolumeLevelAsPercentage(vol, level);
                Thread.Sleep(100);
            }
            // Sets the exact target at the end so the accumulated float steps do not leave the
            // level slightly off.
            Program.SetVolumeLevelAsPercentage(vol, targetLevel);
        }

        // Try the old session volume control approach
        public void FadeApplication()
        {
            float gain;
            ISimpleAudioVolume volumeControl = _control as ISimpleAudioVolume;
            volumeControl.GetMasterVolume(out gain);
            // Session gain runs from 0 to 1, so a Volume of 50 becomes 0.5; the steps and the
            // final set work on that scale.
            float targetGain = Volume / 100f;
            float deltaGain = (targetGain - gain) / (Seconds * 10);
            Guid guid = Guid.Empty;

            for (float ftimer = 0; ftimer < this.Seconds; ftimer += 0.1f)
            {
                gain += deltaGain;

                // Test for cancellation of the fade by another command
                float? target = Program.GetTargetVolume(Name);
                if (target != null && Math.Abs((float)target - Volume) > 0.1)
                    return;

                volumeControl.SetMasterVolume(gain, ref guid);
                Thread.Sleep(100);
            }
            volumeControl.SetMasterVolume(targetGain, ref guid);
        }
    }
}
