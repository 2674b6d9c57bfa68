/*
 * Recolours effect prefabs, staff materials and lights onto the shield bubble's blue, which Blue
 * finds once and then caches. Recolor keeps a colour's brightness but takes hue and saturation
 * from that blue. ForcedBlue instead scales the blue itself and keeps brightness at 0.6 or more;
 * both have overloads for colours, gradients and particle MinMaxGradients. RecolorHierarchy and
 * ForceBlueHierarchy walk a whole object tree with these, cloning every material and swapping
 * ramp-like textures for one shared generated ramp. RecolorEffects copies an effect list through
 * TintedEffect, which clones, recolours, registers and caches each prefab, while GlowTip recolours
 * a staff and adds a point light at its tip.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;

namespace ManaShield.Shield
{
	/// <summary>
	/// Recolours effects to the shield bubble's blue. The blue is read once from the first
	/// loaded ShieldDomeImageEffect's colour gradient; if none is loaded yet, a fallback blue
	/// is used and kept.
	/// </summary>
	internal static class Tint
	{
		public static readonly Color FallbackBlue = new(0.33f, 0.66f, 1f, 1f);
		/// <summary>
		/// Null until Blue is first read; after that it holds the result, fallback included, so a
		/// dome effect loaded later is never consulted.
		/// </summary>
		private static Color? _blue;
		private static Texture2D _blueRamp;

		public static Color Blue
		{
			get
			{
				if (_blue.HasValue) return _blue.Value;
				foreach (var effect in Resources.FindObjectsOfTypeAll<ShieldDomeImageEffect>())
				{
					if (effect == null || effect.m_shieldColorGradient == null) continue;
					// The gradient's end colour is taken and made opaque.
					var c = effect.m_shieldColorGradient.Evaluate(1f);
					c.a = 1f;
					_blue = c;
					Log.Info($"Bubble blue from ShieldDomeImageEffect: {c}");
					return c;
				}
				Log.Info($"ShieldDomeImageEffect not loaded yet; using the fallback bubble blue {FallbackBlue}.");
				// Because the fallback is cached too, this search runs at most once.
				_blue = FallbackBlue;
				return FallbackBlue;
			}
		}

		/// <summary>Hue and saturation from the bubble blue, keeping the original brightness.</summary>
		public static Color Recolor(Color c)
		{
			// The bubble's own brightness is discarded; the result's value comes only from c's
			// largest channel, so c's hue and saturation are lost. For example, grey (0.5,0.5,0.5)
			// becomes the bubble hue at value 0.5.
			Color.RGBToHSV(Blue, out var hue, out var sat, out _);
			float v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
			// HSVToRGB takes values only up to 1, so HDR inputs are built at full value and
			// multiplied back. For c = (2,0.5,0.5), v = 2 gives the blue at value 1 times 2.
			var o = v <= 1f ? Color.HSVToRGB(hue, sat, v) : Color.HSVToRGB(hue, sat, 1f) * v;
			o.a = c.a;
			return o;
		}

		public static Gradient Recolor(Gradient g)
		{
			// A null gradient gives null. Otherwise the recoloured keys go into a new Gradient
			// with the source's mode, and the alpha keys pass through unchanged.
			if (g == null) return null;
			var keys = g.colorKeys;
			for (int i = 0; i < keys.Length; i++) keys[i].color = Recolor(keys[i].color);
			var r = new Gradient { mode = g.mode };
			r.SetKeys(keys, g.alphaKeys);
			return r;
		}

		public static ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient m)
		{
			switch (m.mode)
			{
				case ParticleSystemGradientMode.Color:
					return new ParticleSystem.MinMaxGradient(Recolor(m.color));
				case ParticleSystemGradientMode.TwoColors:
					return new ParticleSystem.MinMaxGradient(Recolor(m.colorMin), Recolor(m.colorMax));
				case ParticleSystemGradientMode.Gradient:
					return new ParticleSystem.MinMaxGradient(Recolor(m.gradient));
				case ParticleSystemGradientMode.TwoGradients:
					return new ParticleSystem.MinMaxGradient(Recolor(m.gradientMin), Recolor(m.gradientMax));
				case ParticleSystemGradientMode.RandomColor:
					// The gradient constructor yields Gradient mode, so RandomColor is set back to
					// keep random sampling from the recoloured gradient.
					return new ParticleSystem.MinMaxGradient(Recolor(m.gradient)) { mode = ParticleSystemGradientMode.RandomColor };
				default:
					return m;
			}
		}

		/// <summary>
		/// ReplaceRamps looks for these substrings in lowercased texture property names; any match
		/// marks the slot as a ramp.
		/// </summary>
		private static readonly string[] RampWords = { "gradient", "ramp", "grad", "lut" };

		/// <summary>
		/// Burst-dome pass: moves every colour (particles, trails, lines, lights and material
		/// colours) onto the bubble's hue and saturation, keeping its brightness, and swaps
		/// ramp- or LUT-like textures for a blue ramp. Materials are cloned with the suffix
		/// appended to their name.
		/// </summary>
		public static void RecolorHierarchy(GameObject root, string suffix, string label = null)
		{
			label ??= root.name;
			// Runs before any colour is changed; label (the root's name by default) prefixes every
			// log line.
			StripDomeParticleColor(root, label);

			// Passing true includes inactive children. Particle modules are structs that write
			// through to their system, so these assignments change the particle system itself.
			// Colour-over-lifetime, by-speed and trail modules that are disabled are left alone.
			foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
			{
				var main = ps.main;
				main.startColor = Recolor(main.startColor);
				var col = ps.colorOverLifetime;
				if (col.enabled) col.color = Recolor(col.color);
				var speed = ps.colorBySpeed;
				if (speed.enabled) speed.color = Recolor(speed.color);
				var trails = ps.trails;
				if (trails.enabled)
				{
					trails.colorOverLifetime = Recolor(trails.colorOverLifetime);
					trails.colorOverTrail = Recolor(trails.colorOverTrail);
				}
			}
			foreach (var tr in root.GetComponentsInChildren<TrailRenderer>(true))
				tr.colorGradient = Recolor(tr.colorGradient);
			foreach (var lr in root.GetComponentsInChildren<LineRenderer>(true))
				lr.colorGradient = Recolor(lr.colorGradient);
			foreach (var light in root.GetComponentsInChildren<Light>(true))
				light.color = Recolor(light.color);

			foreach (var rend in root.GetComponentsInChildren<Renderer>(true))
			{
				// Every non-null slot gets its own clone, even when renderers share a source
				// material, and the array is assigned back once; null slots stay null.
				var mats = rend.sharedMaterials;
				for (int i = 0; i < mats.Length; i++)
				{
					if (mats[i] == null) continue;
					var m = new Material(mats[i]); // clone; never touch the shared asset
					m.name = mats[i].name + suffix;
					var changes = new System.Collections.Generic.List<string>();
					foreach (string prop in new[] { "_Color", "_TintColor", "_EmissionColor", "_BaseColor" })
					{
						if (m.HasProperty(prop))
						{
							var c = m.GetColor(prop);
							m.SetColor(prop, Recolor(c));
							changes.Add(prop + " " + Rgb(c) + " -> " + Rgb(m.GetColor(prop)));
						}
					}
					ReplaceRamps(m, changes);
					Log.Info($"{label}: {rend.GetType().Name} '{rend.name}' material '{mats[i].name}' (shader '{mats[i].shader.name}'): {(changes.Count > 0 ? string.Join(", ", changes) : "no colour properties")}");
					mats[i] = m;
				}
				rend.sharedMaterials = mats;
			}
		}

		/// <summary>Removes every ShieldDomeParticleColor component under the root.</summary>
		public static void StripDomeParticleColor(GameObject root, string label)
		{
			foreach (var pc in root.GetComponentsInChildren<ShieldDomeParticleColor>(true))
			{
				Log.Info($"{label}: removed ShieldDomeParticleColor on '{pc.name}'");
				Object.DestroyImmediate(pc);
			}
		}

		/// <summary>Ramp texture from near black through the blue to a lighter blue, built once.</summary>
		private static Texture2D BlueRamp
		{
			get
			{
				// Built on first use from Blue, so it bakes in the blue chosen at that time, and
				// one texture is shared by every material ReplaceRamps touches.
				if (_blueRamp != null) return _blueRamp;
				var mid = Blue;
				var edge = Color.Lerp(mid, Color.white, 0.6f);
				_blueRamp = new Texture2D(256, 1, TextureFormat.RGBA32, false) { name = "ds_ms_blueramp", wrapMode = TextureWrapMode.Clamp };
				for (int x = 0; x < 256; x++)
				{
					// t runs from 0 to 1 over 256 pixels. The first half fades near-black into the
					// blue; the second fades the blue into edge, which is 60% of the way to white.
					// At x = 64, t ≈ 0.251 gives a 50% mix of near-black and blue; at x = 128, t ≈
					// 0.502 is almost exactly the blue.
					float t = x / 255f;
					var c = t < 0.5f
						? Color.Lerp(new Color(0f, 0.02f, 0.08f), mid, t * 2f)
						: Color.Lerp(mid, edge, (t - 0.5f) * 2f);
					c.a = 1f;
					_blueRamp.SetPixel(x, 0, c);
				}
				_blueRamp.Apply();
				return _blueRamp;
			}
		}

		private static void ReplaceRamps(Material m, System.Collections.Generic.List<string> changes)
		{
			// Every declared texture property is checked, whether or not a texture is set, so an
			// empty ramp slot is filled too and logged as 'none'. For example, "_GradientTex" and
			// "_LUT" match, but "_MainTex" doesn't.
			foreach (string prop in m.GetTexturePropertyNames())
			{
				string lo = prop.ToLowerInvariant();
				bool isRamp = false;
				foreach (string w in RampWords) isRamp |= lo.Contains(w);
				if (!isRamp || !m.HasProperty(prop)) continue;
				var old = m.GetTexture(prop);
				m.SetTexture(prop, BlueRamp);
				changes.Add(prop + " '" + (old != null ? old.name : "none") + "' -> blue ramp");
			}
		}

		/// <summary>
		/// White disc with a soft edge, swapped in for _MainTex on particle, trail and line
		/// renderers.
		/// </summary>
		private static Texture2D _softWhite;
		private static Texture2D SoftWhite
		{
			get
			{
				if (_softWhite != null) return _softWhite;
				const int n = 64;
				_softWhite = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "ds_ms_softwhite" };
				_softWhite.wrapMode = TextureWrapMode.Clamp;
				for (int y = 0; y < n; y++)
				{
					for (int x = 0; x < n; x++)
					{
						// Pixel centres map to -1..1, so sqrt(dx²+dy²) is the distance r from the
						// middle. Alpha is (1 - r)² clamped, reaching 0 at the circle's edge and
						// in the corners. For x = 48, y = 32: dx ≈ 0.516, r ≈ 0.516, alpha ≈ 0.23.
						float dx = (x + 0.5f) / n * 2f - 1f;
						float dy = (y + 0.5f) / n * 2f - 1f;
						float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
						_softWhite.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
					}
				}
				_softWhite.Apply();
				return _softWhite;
			}
		}

		/// <summary>
		/// Up to two decimals per channel, e.g. (0.33,0.66,1,1).
		/// </summary>
		private static string Rgb(Color c) => $"({c.r:0.##},{c.g:0.##},{c.b:0.##},{c.a:0.##})";

		/// <summary>
		/// Puts a colour on the bubble blue: the brightness comes from the colour (at least
		/// 0.6) and the hue from the blue, with bright colours pulled a little towards white
		/// for a hot core. Alpha is kept.
		/// </summary>
		private static Color ForcedBlue(Color c)
		{
			var blue = Blue;
			// The 0.6 floor keeps dark inputs visible: (0.2,0.1,0.1) gives 60% of the blue. Up to
			// 1 the blue is scaled by lerping from black; above 1 it is multiplied, so (3,1,1)
			// gives blue × 3.
			float v = Mathf.Max(0.6f, c.maxColorComponent);
			var o = v <= 1f ? Color.Lerp(Color.black, blue, v) : blue * v;
			// Values of 0.95 and up then move 15% towards white, scaled to at least 1; for v = 3
			// the mix is with white × 3.
			if (v >= 0.95f) o = Color.Lerp(o, Color.white * Mathf.Max(1f, v), 0.15f); // hot core
			o.a = c.a;
			return o;
		}

		private static Gradient ForcedBlue(Gradient g)
		{
			if (g == null) return null;
			var keys = g.colorKeys;
			for (int i = 0; i < keys.Length; i++) keys[i].color = ForcedBlue(keys[i].color);
			var r = new Gradient { mode = g.mode };
			r.SetKeys(keys, g.alphaKeys);
			return r;
		}

		private static ParticleSystem.MinMaxGradient ForcedBlue(ParticleSystem.MinMaxGradient m)
		{
			switch (m.mode)
			{
				case ParticleSystemGradientMode.Color:
					return new ParticleSystem.MinMaxGradient(ForcedBlue(m.color));
				case ParticleSystemGradientMode.TwoColors:
					return new ParticleSystem.MinMaxGradient(ForcedBlue(m.colorMin), ForcedBlue(m.colorMax));
				case ParticleSystemGradientMode.Gradient:
					return new ParticleSystem.MinMaxGradient(ForcedBlue(m.gradient));
				case ParticleSystemGradientMode.TwoGradients:
					return new ParticleSystem.MinMaxGradient(ForcedBlue(m.gradientMin), ForcedBlue(m.gradientMax));
				default:
					// Modes without a case here, such as RandomColor, lose their colours and
					// become one constant. White has v = 1, so this is the blue moved 15% towards
					// white.
					return new ParticleSystem.MinMaxGradient(ForcedBlue(Color.white));
			}
		}

		private static string Describe(ParticleSystem.MinMaxGradient m)
		{
			// Only single-colour and two-colour modes are printed as values; gradient modes show
			// just the mode name.
			switch (m.mode)
			{
				case ParticleSystemGradientMode.Color:
					return Rgb(m.color);
				case ParticleSystemGradientMode.TwoColors:
					return Rgb(m.colorMin) + ".." + Rgb(m.colorMax);
				default:
					return m.mode.ToString();
			}
		}

		/// <summary>
		/// Staff-cast pass: forces every colour onto the blue, turns particle flipbooks off,
		/// swaps _MainTex for a soft white disc on particles, trails and lines (plain white
		/// elsewhere), repoints ramp/LUT textures at the blue ramp and drops emission maps.
		/// </summary>
		public static void ForceBlueHierarchy(GameObject root, string label)
		{
			StripDomeParticleColor(root, label);

			foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
			{
				var main = ps.main;
				var before = Describe(main.startColor);
				main.startColor = ForcedBlue(main.startColor);
				var col = ps.colorOverLifetime;
				if (col.enabled) col.color = ForcedBlue(col.color);
				var speed = ps.colorBySpeed;
				if (speed.enabled) speed.color = ForcedBlue(speed.color);
				var trails = ps.trails;
				if (trails.enabled)
				{
					trails.colorOverLifetime = ForcedBlue(trails.colorOverLifetime);
					trails.colorOverTrail = ForcedBlue(trails.colorOverTrail);
				}
				// Turned off because _MainTex becomes a single image below; hadTsa only decides
				// the log text.
				var tsa = ps.textureSheetAnimation;
				bool hadTsa = tsa.enabled;
				tsa.enabled = false;
				Log.Info($"{label}: particles '{ps.name}' start {before} -> {Describe(main.startColor)}, overLifetime {col.enabled}, bySpeed {speed.enabled}, trails {trails.enabled}, flipbook {(hadTsa ? "off" : "none")}");
			}
			foreach (var tr in root.GetComponentsInChildren<TrailRenderer>(true))
			{
				tr.colorGradient = ForcedBlue(tr.colorGradient);
				Log.Info($"{label}: trail '{tr.name}' -> blue gradient");
			}
			foreach (var lr in root.GetComponentsInChildren<LineRenderer>(true))
			{
				lr.colorGradient = ForcedBlue(lr.colorGradient);
				Log.Info($"{label}: line '{lr.name}' -> blue gradient");
			}
			foreach (var light in root.GetComponentsInChildren<Light>(true))
			{
				var old = light.color;
				// Lights get exactly the blue; their old colour's brightness is not carried over.
				light.color = Blue;
				Log.Info($"{label}: light '{light.name}' {Rgb(old)} -> {Rgb(light.color)}");
			}

			foreach (var rend in root.GetComponentsInChildren<Renderer>(true))
			{
				var mats = rend.sharedMaterials;
				for (int i = 0; i < mats.Length; i++)
				{
					if (mats[i] == null) continue;
					var src = mats[i];
					var m = new Material(src); // clone; never touch the shared asset
					m.name = src.name + "_manashieldblue";
					var changes = new System.Collections.Generic.List<string>();
					foreach (string prop in new[] { "_Color", "_TintColor", "_BaseColor", "_EmissionColor" })
					{
						if (!m.HasProperty(prop)) continue;
						var was = m.GetColor(prop);
						var now = ForcedBlue(was);
						if (prop == "_EmissionColor") // plain blue at the original gain
						{
							m.EnableKeyword("_EMISSION");
							// This replaces the ForcedBlue value with the plain blue times the old
							// gain (at least 1) and switches emission on. Emission (4,2,0) becomes
							// Blue × 4, and black becomes Blue × 1.
							now = Blue * Mathf.Max(1f, was.maxColorComponent);
						}
						m.SetColor(prop, now);
						changes.Add(prop + " " + Rgb(was) + " -> " + Rgb(now));
					}
					// Only slots that already hold a texture are swapped.
					if (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null)
					{
						// Particle, trail and line renderers get the soft disc; everything
						// else gets plain white.
						bool shaped = rend is ParticleSystemRenderer || rend is TrailRenderer || rend is LineRenderer;
						changes.Add("_MainTex '" + m.GetTexture("_MainTex").name + "' -> " + (shaped ? "soft white" : "white"));
						m.SetTexture("_MainTex", shaped ? SoftWhite : Texture2D.whiteTexture);
						// Resetting scale and offset makes the new texture cover the surface once,
						// whatever tiling the old one used.
						m.SetTextureScale("_MainTex", Vector2.one);
						m.SetTextureOffset("_MainTex", Vector2.zero);
					}
					ReplaceRamps(m, changes);
					// Without the emission map the forced _EmissionColor applies evenly.
					if (m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null)
					{
						changes.Add("_EmissionMap '" + m.GetTexture("_EmissionMap").name + "' -> none");
						m.SetTexture("_EmissionMap", null);
					}
					mats[i] = m;
					Log.Info($"{label}: {rend.GetType().Name} '{rend.name}' material '{src.name}' (shader '{src.shader.name}'): {(changes.Count > 0 ? string.Join(", ", changes) : "no colour properties")}");
				}
				rend.sharedMaterials = mats;
			}
		}

		private const float TipLightRange = 1.5f;
		private const float TipLightIntensity = 1.4f;
		private static readonly string[] TipNames = { "orb", "ball", "gem", "crystal", "sphere" };

		/// <summary>
		/// Makes the staff's tip materials blue and glowing, recolours its lights and
		/// particles, and adds a point light at the tip under the "attach" node (or the
		/// prefab root). If no tip material or light is found, no light is added.
		/// </summary>
		public static void GlowTip(GameObject prefab)
		{
			var blue = Blue;
			// Transform.Find looks for a child path "attach". Without one, the root is the anchor,
			// so every renderer and light counts as under it.
			var attach = prefab.transform.Find("attach") ?? prefab.transform;
			bool any = false;
			// any records whether bounds holds a real point. The first tip centre seeds a
			// zero-size box, so the default box at the origin is never encapsulated.
			var bounds = new Bounds();

			foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
			{
				// Particle, trail and line renderers are skipped here; particle systems are
				// recoloured further down.
				if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
				var mats = r.sharedMaterials;
				bool changed = false;
				for (int i = 0; i < mats.Length; i++)
				{
					if (mats[i] == null) continue;
					if (IsTip(mats[i], r.name, out var why))
					{
						mats[i] = GlowingTip(mats[i], blue);
						changed = true;
						Log.Info($"Staff material '{mats[i].name}' on '{r.name}' (shader '{mats[i].shader.name}'): tip ({why}), now blue and glowing.");
					}
					else
					{
						Log.Info($"Staff material '{mats[i].name}' on '{r.name}' (shader '{mats[i].shader.name}'): left as is ({Describe(mats[i])}).");
					}
				}
				r.sharedMaterials = mats;
				if (changed && r.transform.IsChildOf(attach))
				{
					// Renderer bounds are in world space; converting into attach's space matches
					// the localPosition the light gets later. The light goes at the centre of the
					// box around all tip centres: (0,1,0) and (0,1.2,0) give (0,1.1,0).
					var center = attach.InverseTransformPoint(r.bounds.center);
					if (!any) { bounds = new Bounds(center, Vector3.zero); any = true; }
					else bounds.Encapsulate(center);
				}
			}

			var lightPos = any ? (Vector3?)bounds.center : null;
			foreach (var light in prefab.GetComponentsInChildren<Light>(true))
			{
				Log.Info($"Staff light '{light.name}': {light.color} -> blue");
				light.color = blue;
				// The first light under attach gives the position only when no tip renderer under
				// attach was found. Every light is recoloured either way.
				if (!lightPos.HasValue && light.transform.IsChildOf(attach))
					lightPos = attach.InverseTransformPoint(light.transform.position);
			}

			// Staff particles take the bubble's hue and saturation.
			foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
			{
				var main = ps.main;
				main.startColor = Recolor(main.startColor);
				var col = ps.colorOverLifetime;
				if (col.enabled) col.color = Recolor(col.color);
			}

			// By here, materials, lights and particles have already been changed; only the tip
			// light is skipped.
			if (!lightPos.HasValue)
			{
				Log.Warning("Couldn't find the staff's tip orb (no glowing, red or orb-named material, no light); no tip light added.");
				return;
			}
			var go = new GameObject("ds_ms_tipglow");
			// worldPositionStays false makes localPosition relative to attach, the space lightPos
			// was measured in.
			go.transform.SetParent(attach, false);
			go.transform.localPosition = lightPos.Value;
			var l = go.AddComponent<Light>();
			l.type = LightType.Point;
			l.color = blue;
			l.range = TipLightRange;
			l.intensity = TipLightIntensity;
			l.shadows = LightShadows.None; // cheap, and it flies with the orb
			Log.Info($"Staff tip light under '{attach.name}' at {lightPos.Value}: range {TipLightRange}, intensity {TipLightIntensity}");
		}

		/// <summary>
		/// A material is the tip if it glows (emission keyword on with a visible colour), else
		/// if its colour is clearly red, else if its or its renderer's name holds an orb-like word.
		/// </summary>
		private static bool IsTip(Material m, string rendererName, out string why)
		{
			// Tests run in order and the first match wins. Emission counts only with the keyword
			// on and some channel above 0.05.
			if (m.HasProperty("_EmissionColor"))
			{
				var em = m.GetColor("_EmissionColor");
				if (em.maxColorComponent > 0.05f && m.IsKeywordEnabled("_EMISSION")) { why = $"emission {em}"; return true; }
			}
			if (m.HasProperty("_Color"))
			{
				var c = m.GetColor("_Color");
				// Red needs r above 0.4 and above 1.8 times both g and b. (0.8,0.3,0.2) passes;
				// (0.5,0.3,0.1) fails because 0.5 is below 0.54.
				if (c.r > 0.4f && c.r > c.g * 1.8f && c.r > c.b * 1.8f) { why = $"red colour {c}"; return true; }
			}
			// The renderer's name is joined to the material's, so one orb-named renderer marks all
			// of its materials as tips.
			var name = (m.name + " " + rendererName).ToLowerInvariant();
			foreach (string word in TipNames)
				if (name.Contains(word)) { why = $"name has '{word}'"; return true; }
			why = null;
			return false;
		}

		private static string Describe(Material m)
		{
			string col = m.HasProperty("_Color") ? m.GetColor("_Color").ToString() : "no _Color";
			string em = m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor") + (m.IsKeywordEnabled("_EMISSION") ? " on" : " off") : "no _EmissionColor";
			return "_Color " + col + ", emission " + em;
		}

		/// <summary>
		/// Clone of a tip material: its colour goes halfway between its recoloured self and the
		/// blue, and its emission is switched on as realtime blue at no less than TipLightRange gain.
		/// </summary>
		private static Material GlowingTip(Material src, Color blue)
		{
			var m = new Material(src); // clone; never touch the shared asset
			m.name = src.name + "_manashield";
			if (m.HasProperty("_Color"))
			{
				var c = m.GetColor("_Color");
				var tinted = Recolor(c);
				// The colour ends halfway between the recoloured original and the pure blue,
				// keeping the original alpha.
				m.SetColor("_Color", Color.Lerp(tinted, new Color(blue.r, blue.g, blue.b, c.a), 0.5f));
			}
			if (m.HasProperty("_EmissionColor"))
			{
				// Gain is at least TipLightRange (1.5). With no prior emission this gives blue ×
				// 1.5; emission (3,1,0) gives blue × 3.
				float gain = Mathf.Max(TipLightRange, m.GetColor("_EmissionColor").maxColorComponent);
				m.EnableKeyword("_EMISSION");
				m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
				m.SetColor("_EmissionColor", blue * gain);
			}
			return m;
		}

		/// <summary>
		/// Copy of an effect list whose prefabs are recoloured clones, registered with the
		/// prefab manager and cached by name; all other effect settings are copied as they are.
		/// </summary>
		public static EffectList RecolorEffects(EffectList source, bool force = false)
		{
			var result = new EffectList();
			// The return value is always a new EffectList; a null source or prefab array leaves it
			// as constructed.
			if (source?.m_effectPrefabs == null) return result;
			var effects = new System.Collections.Generic.List<EffectList.EffectData>();
			foreach (var e in source.m_effectPrefabs)
			{
				// Null entries are dropped; entries whose prefab is null are kept with a null
				// prefab.
				if (e == null) continue;
				effects.Add(new EffectList.EffectData
				{
					m_prefab = e.m_prefab != null ? TintedEffect(e.m_prefab, force) : null,
					m_enabled = e.m_enabled,
					m_variant = e.m_variant,
					m_attach = e.m_attach,
					m_follow = e.m_follow,
					m_inheritParentRotation = e.m_inheritParentRotation,
					m_inheritParentScale = e.m_inheritParentScale,
					m_multiplyParentVisualScale = e.m_multiplyParentVisualScale,
					m_randomRotation = e.m_randomRotation,
					m_scale = e.m_scale,
					m_childTransform = e.m_childTransform,
				});
			}
			result.m_effectPrefabs = effects.ToArray();
			return result;
		}

		private static readonly System.Collections.Generic.Dictionary<string, GameObject> TintedEffects = new();

		private static GameObject TintedEffect(GameObject source, bool force)
		{
			// The prefix differs per pass, so one source can have both a forced-blue and a
			// recoloured clone. Sources with the same name share one cached clone.
			string name = (force ? "ds_ms_blue_" : "ds_ms_") + source.name;
			if (TintedEffects.TryGetValue(name, out var cached)) return cached;
			var clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
			// If cloning fails, the untouched source is returned and nothing is cached, so the
			// next call tries again.
			if (clone == null) return source;
			if (force) ForceBlueHierarchy(clone, clone.name);
			else RecolorHierarchy(clone, "_manashield");
			// Registration comes after recolouring, so the prefab manager receives the finished
			// clone.
			PrefabManager.Instance.AddPrefab(clone);
			TintedEffects[name] = clone;
			Log.Debug($"Recoloured effect {source.name} -> {clone.name}");
			return clone;
		}
	}
}
