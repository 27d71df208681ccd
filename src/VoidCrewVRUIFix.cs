using System.Reflection;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.XR;
using HarmonyLib;
using System.Collections.Generic;
using System;

[assembly: AssemblyVersion ("3.14.1")]
[assembly: AssemblyFileVersion ("3.14.1")]
namespace VoidCrewVRUIFix {
	/// <summary>
	/// Makes DLSS behave in VR.
	/// </summary>
	/// <remarks>
	/// When other cameras are drawn before an eye camera, HDRP numbers that eye's pass after them, and DLSS, which looks its
	/// per-eye data up by that number, fails with an index out of range. The pass is given its eye number while DLSS runs.
	/// </remarks>
	internal static class DlssEyes {
		public static bool Active { get; private set; }

		/// <summary>Gets how many times an out-of-order eye number was renumbered.</summary>
		public static int RenumberedPasses { get; private set; }

		/// <summary>Gets whether DLSS ran within the given number of frames.</summary>
		public static bool RanWithin(int frames) {
			// For example, a run on frame 100 checked on frame 102 with frames = 2 is true, and on
			// frame 103 it is false.
			return _runCamera != null && Time.frameCount - _runFrame <= frames;
		}

		/// <summary>Gets the current state of the fix, for people reporting that they still see errors.</summary>
		public static string Describe() {
			if (!Active) {
				return "eye fix off";
			}
			string run;
			if (_runCamera == null) {
				run = "not running (choose DLSS under Graphics > Upscaling)";
			} else if (Time.frameCount - _runFrame > 2) {
				run = "not running now (last ran " + (Time.frameCount - _runFrame) + " frames ago on '" + _runCamera.name + "')";
			} else {
				// Takes the larger count because the current frame may only have drawn some of its
				// eyes so far.
				run = "running on '" + _runCamera.name + "' for " + Mathf.Max(_eyesThisFrame, _eyesLastFrame) + " eyes per frame, rendering " +
					_renderSize.x + "x" + _renderSize.y + " per eye and upscaling to " + _outputSize.x + "x" + _outputSize.y;
			}
			return run + "; eye fix on, " + RenumberedPasses + " eye passes renumbered" +
				(_lastCamera != null ? " (last: '" + _lastCamera.name + "' pass " + _lastPassId + " -> eye " + _lastEye + ")" : "");
		}

		/// <summary>Resolves the members the fix needs, so the patches can be applied only after it is known the game has them.</summary>
		/// <remarks>Returns a reason when the running game is not one the fix understands.</remarks>
		public static string Resolve() {
			MethodInfo xr = AccessTools.PropertyGetter(typeof(HDCamera), "xr");
			MethodInfo multipassId = AccessTools.PropertySetter(typeof(XRPass), "multipassId");
			_layout = AccessTools.Field(typeof(XRSystem), "s_Layout");
			if (xr == null || multipassId == null || _layout == null) {
				return "HDCamera.xr, XRPass.multipassId or XRSystem.s_Layout not found";
			}
			// The getter and setter are bound once into delegates, so the per-eye calls avoid
			// invoking them through reflection.
			_xrOf = (Func<HDCamera, XRPass>)Delegate.CreateDelegate(typeof(Func<HDCamera, XRPass>), xr);
			_setPassId = (Action<XRPass, int>)Delegate.CreateDelegate(typeof(Action<XRPass, int>), multipassId);
			// Active is set only when all three members were found, so a failed Resolve leaves the
			// fix off.
			Active = true;
			return null;
		}

		private static Func<HDCamera, XRPass> _xrOf;
		private static Action<XRPass, int> _setPassId;
		private static FieldInfo _layout;

		private static readonly HashSet<int> Reported = new HashSet<int>();
		// Camera, pass number and eye number of the last renumbering, for the diagnostic line and the log.
		private static Camera _lastCamera;
		private static int _lastPassId;
		private static int _lastEye;

		// Camera and frame of the last DLSS run, for the diagnostic line.
		private static Camera _runCamera;
		private static int _runFrame = -1;
		// Two counters, swapped on the first eye of each frame, so the count can be read while the frame is still rendering.
		private static int _eyesThisFrame;
		private static int _eyesLastFrame;
		// The per-eye and the upscaled size of the last eye run, or zero before DLSS has run.
		private static Vector2Int _renderSize;
		private static Vector2Int _outputSize;

		private static void RecordRun(HDCamera hdCamera) {
			int frame = Time.frameCount;
			if (frame != _runFrame) {
				// The eye count of the previous frame is kept only when DLSS also ran on that
				// frame; after a gap it reads 0. For example, 2 eyes on frame 100 and the first
				// eye on frame 101 give _eyesLastFrame = 2, but after a gap of frames it is 0.
				_eyesLastFrame = _runFrame == frame - 1 ? _eyesThisFrame : 0;
				_eyesThisFrame = 0;
				_runFrame = frame;
			}
			_eyesThisFrame++;
			_runCamera = hdCamera.camera;
			_renderSize = new Vector2Int(hdCamera.actualWidth, hdCamera.actualHeight);
			DynamicResolutionHandler resolution = DynamicResolutionHandler.instance;
			if (resolution != null) {
				_outputSize = resolution.finalViewport;
			}
		}

		/// <summary>Gives an eye pass whose number HDRP did not assign the number of the eye it actually draws.</summary>
		/// <remarks>
		/// Returns the pass's own number, to be handed to <see cref="Restore"/>, or -1 when nothing was changed.
		/// </remarks>
		public static int UseEyeNumber(HDCamera hdCamera) {
			RecordRun(hdCamera);
			XRPass pass = _xrOf(hdCamera);
			// Single-pass rendering draws both eyes in one pass, so there is no per-eye number to
			// swap. The -1 tells Restore to leave the pass alone.
			if (pass == null || !pass.enabled || pass.singlePassEnabled) {
				return -1;
			}
			int passId = pass.multipassId;
			int eye = EyeNumber(hdCamera.camera, pass);
			// Only eyes 0 and 1 are renumbered. An eye that already matches its pass number, or
			// that was not found in the layout, is left as it is.
			if (eye < 0 || eye > 1 || eye == passId) {
				return -1;
			}
			// This must be undone with Restore once DLSS has run, so the rest of HDRP sees the
			// number it assigned.
			_setPassId(pass, eye);
			RenumberedPasses++;
			_lastCamera = hdCamera.camera;
			_lastPassId = passId;
			_lastEye = eye;
			// Logs only once per camera instance, even though the renumbering happens every frame.
			if (Reported.Add(hdCamera.camera.GetInstanceID())) {
				Log.Info("DLSS in VR: other cameras are drawn before '" + hdCamera.camera.name + "', so HDRP numbered its eye " + eye +
					" as pass " + passId + ". DLSS now looks each eye up by its eye number, which stops its 'Index was out of range' errors.");
			}
			return passId;
		}

		/// <summary>Gives an eye pass its own number back once DLSS no longer needs it changed.</summary>
		public static void Restore(HDCamera hdCamera, int passId) {
			// -1 is what UseEyeNumber returns when it changed nothing.
			if (passId < 0) {
				return;
			}
			XRPass pass = _xrOf(hdCamera);
			if (pass != null) {
				_setPassId(pass, passId);
			}
		}

		/// <summary>
		/// Returns the position of this pass among the active passes of the same camera, in layout
		/// order. Passes of other cameras are skipped, so they do not push the number up. Returns
		/// -1 when there is no layout or the pass is not in it.
		/// </summary>
		private static int EyeNumber(Camera camera, XRPass pass) {
			var layout = _layout.GetValue(null) as XRLayout;
			if (layout == null) {
				return -1;
			}
			var active = layout.GetActivePasses();
			int eye = 0;
			for (int i = 0; i < active.Count; i++) {
				if (active[i].Item1 != camera) {
					continue;
				}
				// Passes are compared by reference, not by their multipassId, because that id is
				// the number being corrected.
				if (active[i].Item2 == pass) {
					return eye;
				}
				eye++;
			}
			return -1;
		}
	}

	/// <summary>A number, drawn to a texture, for seeing how well the fixes are working without enabling the log.</summary>
	internal sealed class FpsCounter {
		// Width in metres at one metre away, scaled with the distance the counter is drawn at.
		public const float WidthAtOneMetre = 0.13f;

		private const float RefreshInterval = 0.5f;
		// The longest text which is ever drawn, "999 FPS".
		private const int MaxCharacters = 7;
		private const int Scale = 4;
		private const int Padding = 6;
		private const int TextureWidth = 176;
		private const int TextureHeight = 40;

		private static readonly Color32 Background = new Color32(0, 0, 0, 150);
		private static readonly Color32 Clear = new Color32(0, 0, 0, 0);
		private static readonly Color32 Green = new Color32(90, 230, 90, 255);
		private static readonly Color32 Yellow = new Color32(255, 210, 60, 255);
		private static readonly Color32 Red = new Color32(255, 80, 70, 255);
		private static readonly Color32 White = new Color32(240, 240, 240, 255);

		/// <summary>
		/// Null while the counter is hidden, so nothing is drawn for it.
		/// </summary>
		public Texture Texture { get { return _shown ? _texture : null; } }

		/// <summary>Gets the frame rate of the most recent refresh.</summary>
		public int LastFps { get; private set; }

		public static float Aspect { get { return (float)TextureHeight / TextureWidth; } }

		/// <summary>Gets where the counter is drawn, for the plugin to put it in front of the player.</summary>
		public HeadLockedPicture Picture() {
			LayerPlacement place = Settings.FpsPlacement;
			var result = new HeadLockedPicture { Texture = Texture, Alpha = place.Alpha };
			place.Place(out result.Position, out result.Rotation);
			// Drawn at its apparent size one metre away, so it reads the same size however far in front of the
			// player it is placed. Otherwise the counter is too small to read once it is pushed out of the way.
			float width = WidthAtOneMetre * place.EffectiveDistance() * place.Scale;
			// The height follows the texture's 40:176 proportions, so the text is not stretched.
			result.Size = new Vector2(width, width * Aspect);
			return result;
		}

		/// <param name="enabled">
		/// Whether the counter is drawn this frame.
		/// </param>
		public void Update(bool enabled) {
			// Resets the average, so a counter that is re-enabled does not count the time it was
			// hidden.
			if (!enabled) {
				_shown = false;
				_frames = 0;
				_elapsed = 0f;
				return;
			}
			if (_texture == null) {
				_texture = new Texture2D(TextureWidth, TextureHeight, TextureFormat.RGBA32, false, false) {
					name = "VoidCrewVRUIFix FPS counter",
					hideFlags = HideFlags.HideAndDontSave,
					filterMode = FilterMode.Bilinear,
					wrapMode = TextureWrapMode.Clamp
				};
				// Shows a placeholder until the first half second has been measured.
				Draw("--", White);
			}
			_shown = true;
			_frames++;
			_elapsed += Time.unscaledDeltaTime;
			if (_elapsed < RefreshInterval) {
				return;
			}
			// For example, 45 frames in 0.5 s gives 90. The cap of 999 keeps the text within
			// MaxCharacters.
			int fps = Mathf.Clamp(Mathf.RoundToInt(_frames / _elapsed), 0, 999);
			_frames = 0;
			_elapsed = 0f;
			LastFps = fps;
			Draw(fps.ToString(), ColourFor(fps));
		}

		public void Release() {
			if (_texture != null) {
				UnityEngine.Object.Destroy(_texture);
			}
			_texture = null;
			_shown = false;
		}

		/// <summary>Gets the colour a frame rate is drawn with, against the headset's own refresh rate.</summary>
		/// <remarks>
		/// Green from 90% of the headset's refresh rate up, red below 45%, with yellow between.
		/// White when the headset does not report its refresh rate.
		/// </remarks>
		private static Color32 ColourFor(int fps) {
			float refresh = HeadsetRefreshRate();
			if (refresh <= 0f) {
				// The headset does not say what it refreshes at, so there is nothing to judge the frame rate against.
				return White;
			}
			// At a 90 Hz refresh rate, 81 and up is green, 40.5 up to 81 is yellow, and anything
			// lower is red.
			if (fps >= refresh * 0.9f) {
				return Green;
			}
			if (fps >= refresh * 0.45f) {
				return Yellow;
			}
			return Red;
		}

		/// <summary>Gets the refresh rate the running headset reports, or 0 when none does.</summary>
		private static float HeadsetRefreshRate() {
			// The shared list is reused, so asking for the refresh rate does not allocate a new
			// list on each refresh.
			Displays.Clear();
			SubsystemManager.GetInstances(Displays);
			foreach (XRDisplaySubsystem display in Displays) {
				float refresh;
				if (display.running && display.TryGetDisplayRefreshRate(out refresh) && refresh > 0f) {
					return refresh;
				}
			}
			return 0f;
		}

		private static readonly List<XRDisplaySubsystem> Displays = new List<XRDisplaySubsystem>();

		private Texture2D _texture;
		private bool _shown;
		private int _frames;
		private float _elapsed;
		private string _drawnText;
		private Color32 _drawnColour;
		private readonly Color32[] _pixels = new Color32[TextureWidth * TextureHeight];

		private void Draw(string number, Color32 colour) {
			string text = number + " FPS";
			// Skips the pixel rebuild and the texture upload when neither the text nor the colour
			// has changed.
			if (text == _drawnText && colour.Equals(_drawnColour)) {
				return;
			}
			_drawnText = text;
			_drawnColour = colour;
			// A translucent plate behind just the number: it keeps it readable over busy UI without covering the
			// screen it is overlaid on.
			int textWidth = PixelFont.Width(text, Scale);
			// Centres the text horizontally. The plate extends Padding pixels either side of it
			// and is clamped to the texture.
			int left = (TextureWidth - textWidth) / 2;
			int plateFrom = Mathf.Max(0, left - Padding);
			int plateTo = Mathf.Min(TextureWidth, left + textWidth + Padding);
			for (int y = 0; y < TextureHeight; y++) {
				for (int x = 0; x < TextureWidth; x++) {
					_pixels[y * TextureWidth + x] = x >= plateFrom && x < plateTo ? Background : Clear;
				}
			}
			// The text is placed Padding pixels into the texture vertically.
			PixelFont.Draw(_pixels, TextureWidth, TextureHeight, text, left, Padding, Scale, colour);
			_texture.SetPixels32(_pixels);
			// Without mipmaps there is nothing to regenerate, and the pixels stay readable for the
			// next redraw.
			_texture.Apply(false, false);
		}
	}

	/// <summary>
	/// Finds the colour of a full-screen rectangle drawn over the UI, by reading back the edge of the UI texture from the GPU.
	/// </summary>
	internal sealed class FullscreenFill {
		private const int Columns = 16;
		private const int Rows = 9;
		// A sample is treated as part of a full-screen rectangle within this much of its alpha.
		private const float AlphaTolerance = 0.08f;
		// How much of the edge has to agree with the median alpha before a full-screen rectangle is assumed.
		private const float RequiredShare = 0.85f;

		public Color Current { get; private set; } = Color.clear;
		private UnityEngine.RenderTexture _samples;
		private bool _readbackPending;
		private readonly List<Color32> _border = new List<Color32>(Columns * 2 + Rows * 2);
		private readonly List<float> _sorted = new List<float>(Columns * 2 + Rows * 2);

		/// <summary>Records a readback of the UI texture's edge, which arrives later.</summary>
		/// <remarks>
		/// The blit and the readback go on the given command buffer.
		/// </remarks>
		public void Sample(CommandBuffer commands, RenderTexture ui) {
			// Only one readback is in flight at a time. The flag is cleared only in OnReadback,
			// including when the readback fails.
			if (_readbackPending || ui == null || !SystemInfo.supportsAsyncGPUReadback) {
				return;
			}
			if (_samples == null) {
				_samples = new RenderTexture(Columns, Rows, 0, GraphicsFormat.R8G8B8A8_SRGB) {
					name = "VoidCrewVRUIFix_EdgeSamples",
					filterMode = FilterMode.Bilinear,
					hideFlags = HideFlags.HideAndDontSave
				};
				_samples.Create();
			}
			// The bilinear blit shrinks the whole UI texture to 16x9, so each sample stands for
			// the average of a region.
			commands.Blit(ui, _samples);
			commands.RequestAsyncReadback(_samples, OnReadback);
			_readbackPending = true;
		}

		public void Release() {
			if (_samples == null) {
				return;
			}
			_samples.Release();
			UnityEngine.Object.Destroy(_samples);
			_samples = null;
		}

		private void OnReadback(AsyncGPUReadbackRequest request) {
			_readbackPending = false;
			if (request.hasError) {
				return;
			}
			var data = request.GetData<byte>();
			// Four bytes per pixel are needed; a shorter buffer is ignored and Current keeps its
			// last value.
			if (data.Length < Columns * Rows * 4) {
				return;
			}
			_border.Clear();
			for (int row = 0; row < Rows; row++) {
				for (int column = 0; column < Columns; column++) {
					// The top and the bottom rows and the two side columns are all the edge there is.
					if (row != 0 && row != Rows - 1 && column != 0 && column != Columns - 1) {
						continue;
					}
					int offset = (row * Columns + column) * 4;
					_border.Add(new Color32(data[offset], data[offset + 1], data[offset + 2], data[offset + 3]));
				}
			}
			// A full-screen rectangle covers the whole edge, so its coverage is the median alpha of it.
			float alpha = Median(c => c.a / 255f);
			int agreeing = 0;
			foreach (Color32 sample in _border) {
				if (Mathf.Abs(sample.a / 255f - alpha) <= AlphaTolerance) {
					agreeing++;
				}
			}
			// Needs a median alpha of at least 0.03 and enough agreeing samples. The edge holds
			// 16*2 + 7*2 = 46 samples, so 0.85 of it means at least 40 must agree.
			if (alpha < 0.03f || agreeing < _border.Count * RequiredShare) {
				// Nothing covers the edge evenly, so there is no colour to report.
				Current = Color.clear;
				return;
			}
			// The colour channels are divided by the coverage alpha.
			float divisor = Mathf.Max(alpha, 0.001f);
			Current = new Color(
				Mathf.Clamp01(Median(c => c.r / 255f) / divisor),
				Mathf.Clamp01(Median(c => c.g / 255f) / divisor),
				Mathf.Clamp01(Median(c => c.b / 255f) / divisor),
				alpha > 0.97f ? 1f : alpha);
		}

		private float Median(Func<Color32, float> channel) {
			_sorted.Clear();
			foreach (Color32 sample in _border) {
				_sorted.Add(channel(sample));
			}
			_sorted.Sort();
			// With an even count this takes the upper of the two middle values; with 46 samples
			// that is index 23.
			return _sorted.Count == 0 ? 0f : _sorted[_sorted.Count / 2];
		}
	}
}
