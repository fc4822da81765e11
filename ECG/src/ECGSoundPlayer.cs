/*
 * Plays one of two embedded wave sounds through a WaveOutEvent device, handling one request at a
 * time under a lock. Play drops a request while a sound is playing and resumes a paused one.
 * Otherwise it tears down and rebuilds the device and reader chain for the chosen sound, and a
 * failure at any step ends Play silently. When playback stops, the stop handler rewinds the
 * current reader to its start.
 */
using CommonLibs;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.IO;

namespace ECG
{
	internal class ECGSoundPlayer
	{
		#region Public APIs
		public enum Sound { QRS, FAULT };

		public void Play(Sound soundStream)
		{
			lock (waveOutLock)
			{
				if (waveOut != null)
				{
					// Requests that arrive during playback are ignored, not queued or mixed in.
					if (waveOut.PlaybackState == PlaybackState.Playing) return;
					else if (waveOut.PlaybackState == PlaybackState.Paused)
					{
						waveOut.Play();
						return;
					}
				}

				try
				{
					CreateWaveOut();
				}
				catch (Exception)
				{
					return;
				}

				ISampleProvider sampleProvider;
				try
				{
					sampleProvider = CreateInputStream(soundStream);
				}
				catch (Exception)
				{
					return;
				}

				try
				{
					waveOut.Init(sampleProvider);
				}
				catch (Exception)
				{
					return;
				}
				waveOut.Play();
			}
		}

		public ECGSoundPlayer()
		{
			waveOutLock = new object();
		}
		#endregion

		#region private function
		private void CreateWaveOut()
		{
			CloseWaveOut();
			waveOut = new WaveOutEvent() { DesiredLatency = 100 };
			waveOut.PlaybackStopped += WaveOut_PlaybackStopped;
		}

		private void CloseWaveOut()
		{
			// Playback is stopped before the reader it pulls from is disposed, and only then is
			// the device itself disposed.
			if (waveOut != null) waveOut.Stop();
			if (waveFileReader != null)
			{
				waveFileReader.Dispose();
				waveFileReader = null;
			}
			if (waveOut != null)
			{
				waveOut.Dispose();
				waveOut = null;
			}
		}

		private ISampleProvider CreateInputStream(Sound soundStream)
		{
			UnmanagedMemoryStream sound = soundStream == Sound.QRS ? Properties.Resources._718hz : Properties.Resources.FENMETRA_HighAlarm;
			waveFileReader = new WaveFileReader(sound);
			// The reader stays in a field so CloseWaveOut and the stop handler can reach it;
			// SampleChannel turns it into float samples, forced to stereo.
			var inputStream = new SampleChannel(waveFileReader, true) { Volume = 1.0f };
			var meteringProvider = new MeteringSampleProvider(inputStream);
			return meteringProvider;
		}

		private void WaveOut_PlaybackStopped(object sender, StoppedEventArgs e)
		{
			var exception = e.Exception;
			if (waveFileReader != null) waveFileReader.Position = 0;
		}
		#endregion

		#region private variable
		private IWavePlayer waveOut;
		private readonly object waveOutLock;
		private WaveFileReader waveFileReader;
		#endregion
	}
}
