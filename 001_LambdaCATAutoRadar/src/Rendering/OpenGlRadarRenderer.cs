/*
 * Renders top-down radar images of a VMF map in a hidden OpenGL 3.3 core context. The constructor
 * makes the context current, then loads shaders and textures, sizes every offscreen buffer by the
 * sampling factor, and turns brushes, brush entities and prop models into meshes. Render calls
 * RenderConfig once per configured layer. Each call redraws the shared g-buffers and masks, then
 * composites them into that layer's own framebuffer. Each layer is then blended over the others,
 * finished with background and outline, resolved to output size and read back. The playspace and
 * objective masks are read last, so they hold whatever the final RenderConfig call drew.
 */
using Lambda.CAT.AutoRadar.Application;
using Lambda.CAT.AutoRadar.Configuration;
using Lambda.CAT.AutoRadar.Models;
using Lambda.CAT.AutoRadar.Geometry;
using Lambda.CAT.AutoRadar.Source;
using Lambda.CAT.AutoRadar.Vmf;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;

namespace Lambda.CAT.AutoRadar.Rendering;

internal sealed class OpenGlRadarRenderer : IDisposable
{
	/// <summary>
	/// Values written to the "Info" uniform. Mask draws pass maskValue, which sets "srcChr" instead
	/// and leaves these unused.
	/// </summary>
	private const uint InfoPlayspace = 1u;
	private const uint InfoOverlap = 2u;
	private const uint InfoCover = 128u;

	private readonly int _width;
	private readonly int _height;
	private readonly VmfDocument _vmf;
	private readonly TarConfig _config;
	private readonly SourceFileSystem _files;
	private readonly GameWindow _window;
	private readonly List<GlMesh> _worldMeshes;
	private readonly GlShader _gbufferShader;
	private readonly GlShader _maskShader;
	private readonly GlShader _compositeShader;
	private readonly GlShader _fxaaShader;
	private readonly GlShader _msaaShader;
	private readonly GlShader _blendShader;
	private readonly GlShader _finalShader;
	private readonly GlMesh _screenQuad;
	private readonly GlGBuffer _gbuffer;
	private readonly GlGBuffer _gbufferClean;
	private readonly GlMaskBuffer _maskPlayspace;
	private readonly GlMaskBuffer _maskObjectives;
	private readonly GlMaskBuffer _maskBuyzone;
	private readonly GlFrameBuffer _layerBlend;
	private readonly GlFrameBuffer _finalStage;
	private readonly GlFrameBuffer _resolved;
	private readonly GlTexture _gradient;
	private readonly GlTexture _background;
	private readonly GlTexture _modulate;
	private readonly GlTexture _ssaoRotations;
	private readonly Vector3[] _ssaoSamples;
	/// <summary>
	/// Per-axis supersampling factor shared by buffer sizes, outline width, the shaders'
	/// "mssascale" and ReadMask's sample stride.
	/// </summary>
	private readonly int _sampleScale;

	public OpenGlRadarRenderer(int width, int height, VmfDocument vmf, TarConfig config, SourceFileSystem files)
	{
		_width = width;
		_height = height;
		_vmf = vmf;
		_config = config;
		_files = files;
		// Every offscreen buffer is this many times wider and taller, so each output pixel holds
		// the mode's sample count: Msaa16x makes each buffer 16 times the pixel count.
		_sampleScale = config.Sampling switch
		{
			SamplingMode.Msaa4x => 2,
			SamplingMode.Msaa16x => 4,
			_ => 1
		};

		// The window only provides a GL context. It is never shown, and MakeCurrent must run
		// before any GL call below.
		NativeWindowSettings settings = new()
		{
			ClientSize = new Vector2i(width, height),
			StartVisible = false,
			Flags = ContextFlags.Offscreen,
			Profile = ContextProfile.Core,
			APIVersion = new Version(3, 3),
			Title = "Lambda.CAT.AutoRadar"
		};
		_window = new GameWindow(GameWindowSettings.Default, settings);
		_window.MakeCurrent();
		ConsoleLog.Detail("OpenGL", GL.GetString(StringName.Version));
		GL.Enable(EnableCap.DepthTest);
		GL.FrontFace(FrontFaceDirection.Ccw);

		_gbufferShader = new GlShader("shaders/gBuffer.vs", "shaders/gBuffer.fs");
		_maskShader = new GlShader("shaders/gBuffer.vs", "shaders/iBuffer.fs");
		_compositeShader = new GlShader("shaders/fullscreenbase.vs", "shaders/fullscreenbase.fs");
		_fxaaShader = new GlShader("shaders/fullscreenbase.vs", "shaders/ss_fxaa.fs");
		_msaaShader = new GlShader("shaders/fullscreenbase.vs", "shaders/ss_msaa.fs");
		_blendShader = new GlShader("shaders/fullscreenbase.vs", "shaders/ss_comp_multilayer_blend.fs");
		_finalShader = new GlShader("shaders/fullscreenbase.vs", "shaders/ss_comp_multilayer_finalstage.fs");

		// All intermediate targets are supersampled; only _resolved is at output size, because
		// Resolve downsamples into it.
		int scaledWidth = width * _sampleScale;
		int scaledHeight = height * _sampleScale;
		_gbuffer = new GlGBuffer(scaledWidth, scaledHeight);
		_gbufferClean = new GlGBuffer(scaledWidth, scaledHeight);
		_maskPlayspace = new GlMaskBuffer(scaledWidth, scaledHeight);
		_maskObjectives = new GlMaskBuffer(scaledWidth, scaledHeight);
		_maskBuyzone = new GlMaskBuffer(scaledWidth, scaledHeight);
		_layerBlend = new GlFrameBuffer(scaledWidth, scaledHeight);
		_finalStage = new GlFrameBuffer(scaledWidth, scaledHeight);
		_resolved = new GlFrameBuffer(width, height);
		_gradient = GlTexture.Load(config.GradientTexture, files, true);
		_background = GlTexture.Load(config.BackgroundTexture, files, true);
		_modulate = GlTexture.Load("textures/modulate.png", files, false);
		_ssaoRotations = GlTexture.CreateSsaoRotations();
		// These 256 kernel samples are uploaded as separate uniforms on every composite pass.
		_ssaoSamples = Ssao.CreateSamples(256);
		_screenQuad = GlMesh.ScreenQuad();

		// Meshes are built last, once the context is current.
		_worldMeshes = BuildMeshes(vmf, files);
	}

	/// <summary>
	/// Draws every layer into its own supersampled framebuffer, then builds one finished image per
	/// layer with the others blended underneath, and returns those images in layer order with the
	/// two masks.
	/// </summary>
	public RadarRenderOutput Render()
	{
		List<GlFrameBuffer> layerFramebuffers = [];
		foreach (RadarLayer layer in _config.Layers)
		{
			// Each layer target is supersampled like the buffers RenderConfig draws from.
			GlFrameBuffer framebuffer = new(_width * _sampleScale, _height * _sampleScale);
			RenderConfig(layer, framebuffer);
			layerFramebuffers.Add(framebuffer);
		}

		// With several layers, one more pass covers heights from -10000 to 10000 into the default
		// framebuffer. It refreshes the g-buffers and masks across all heights, so the masks read
		// at the end span every layer. With one layer they keep that layer's range.
		if (_config.Layers.Count > 1)
		{
			RenderConfig(new RadarLayer(Min: -10000f, Max: 10000f), null);
		}

		List<RadarImage> images = [];
		var index = 0;
		// index follows active's position, so layerFramebuffers[index] is the active layer's own
		// render.
		foreach (RadarLayer active in _config.Layers)
		{
			_layerBlend.Bind();
			ClearColor(0f, 0f, 0f, 0f);
			_blendShader.Use();
			_blendShader.SetInt("tex_layer", 1);
			_blendShader.SetInt("gbuffer_height", 0);
			_blendShader.SetFloat("saturation", 0.1f);
			_blendShader.SetFloat("value", 0.5669f);
			_blendShader.SetFloat("is_active", 0f);

			var isActive = false;
			// Walks layers from last to first. Layers after the active one are drawn with
			// layer_target at their Min, and layers before it with their Max. Example with three
			// layers and active at 1: layer 2 uses its Min, layer 1 is skipped, layer 0 uses its
			// Max.
			for (var i = _config.Layers.Count - 1; i >= 0; i--)
			{
				RadarLayer shown = _config.Layers[i];
				if (shown.Equals(active))
				{
					isActive = true;
					continue;
				}

				layerFramebuffers[i].BindColor(1);
				layerFramebuffers[i].BindHeight(0);
				_blendShader.SetFloat("layer_target", isActive ? shown.Max : shown.Min);
				_blendShader.SetFloat("layer_min", shown.Min);
				_blendShader.SetFloat("layer_max", shown.Max);
				_screenQuad.Draw();
			}

			// The active layer is drawn last over the others, with is_active switched on.
			_blendShader.SetFloat("is_active", 1f);
			_blendShader.SetFloat("layer_min", active.Min);
			_blendShader.SetFloat("layer_max", active.Max);
			layerFramebuffers[index].BindColor(1);
			layerFramebuffers[index].BindHeight(0);
			_screenQuad.Draw();

			_finalStage.Bind();
			ClearColor(0f, 0f, 0f, 0f);
			_finalShader.Use();
			_finalShader.SetFloat("blend_outline", _config.Outline ? 1f : 0f);
			_finalShader.SetVec4("color_outline", _config.OutlineColor.ToVector4());
			// The outline width is given in output pixels, so it is scaled to sample units: width
			// 2 at Msaa16x becomes 8.
			_finalShader.SetInt("outline_width", _config.OutlineWidth * _sampleScale);
			_background.Bind(0);
			_finalShader.SetInt("tex_background", 0);
			_layerBlend.BindColor(1);
			_finalShader.SetInt("tex_layer", 1);
			_screenQuad.Draw();
			// The next layer's passes overwrite _finalStage, so this layer's image is read back now.
			images.Add(ReadFramebuffer(Resolve(_finalStage).Framebuffer, _width, _height));
			index += 1;
		}

		// Empty only when the config has no layers.
		if (images.Count == 0)
		{
			throw new InvalidOperationException("No radar layers were rendered.");
		}
		// Masks are read after all layer passes, so they come from the last RenderConfig call.
		RadarImage playspace = ReadMask(_maskPlayspace);
		RadarImage objectives = ReadMask(_maskObjectives);
		return new RadarRenderOutput(images, playspace, objectives);
	}

	/// <summary>
	/// Brings a layer's final stage to output size through the shader the sampling names: FXAA at 1x,
	/// the MSAA shader scaling a supersampled image down; with no antialiasing it is kept as it is.
	/// Each layer is read back before the next one is resolved, so one output target serves them all.
	/// </summary>
	private GlFrameBuffer Resolve(GlFrameBuffer stage)
	{
		// Msaa4x, Msaa16x and any other unlisted mode use the MSAA shader.
		GlShader? shader = _config.Sampling switch
		{
			SamplingMode.None => null,
			SamplingMode.Fxaa => _fxaaShader,
			_ => _msaaShader
		};
		if (shader == null)
		{
			// With no antialiasing the sample scale is 1, so the stage is already output-sized and
			// is returned as is.
			return stage;
		}

		_resolved.Bind();
		ClearColor(0f, 0f, 0f, 0f);
		shader.Use();
		stage.BindColor(0);
		shader.SetInt("tex_layer", 0);
		shader.SetInt("mssascale", _sampleScale);
		_screenQuad.Draw();
		return _resolved;
	}

	/// <summary>
	/// Fills the g-buffers and masks for one height range, then composites them into drawTarget, or
	/// into the default framebuffer at supersampled size when drawTarget is null.
	/// </summary>
	private void RenderConfig(RadarLayer layer, GlFrameBuffer? drawTarget)
	{
		// ViewOrigin is the top-left corner of a square RenderOrthoScale units wide. Depth spans
		// the layer thickness: Min 0 and Max 512 give zFar 512.
		Matrix4 projection = Matrix4.CreateOrthographicOffCenter(
			left: _config.ViewOrigin.X,
			right: _config.ViewOrigin.X + _config.RenderOrthoScale,
			bottom: _config.ViewOrigin.Y - _config.RenderOrthoScale,
			top: _config.ViewOrigin.Y,
			zNear: 0f,
			zFar: MathF.Abs(layer.Max - layer.Min));
		// The camera sits at the layer's top height and looks down the GL Y axis (height), with
		// GL Z as up on screen, so depth runs from the layer top down to its bottom.
		Matrix4 view = Matrix4.LookAt(
			new Vector3(0f, layer.Max, 0f),
			new Vector3(0f, layer.Max - 1f, 0f),
			Vector3.UnitZ);

		// Positions are cleared to -10000, so empty pixels read as far below the map.
		_gbuffer.Bind();
		GL.ClearColor(-10000f, -10000f, -10000f, 1f);
		GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
		// Culling is off so faces of either winding are drawn.
		GL.Disable(EnableCap.CullFace);
		DrawGeometry(_gbufferShader, projection, view, Array.Empty<string>(), Array.Empty<string>(), 0u, layer);
		// Clearing depth lets the filtered second pass overwrite the first wherever it draws.
		GL.Clear(ClearBufferMask.DepthBufferBit);
		DrawGeometry(_gbufferShader, projection, view, [_config.LayoutVisgroup, _config.MaskVisgroup], ["func_detail", "prop_static"], 0u, layer);

		// The clean g-buffer tags surfaces through Info: layout and mask geometry get 0, cover 128
		// and overlap 2. The depth test keeps the topmost tag per pixel.
		_gbufferClean.Bind();
		ClearColor(0f, 0f, 0f, 1f);
		DrawGeometry(_gbufferShader, projection, view, [_config.LayoutVisgroup, _config.MaskVisgroup], ["func_detail", "prop_static"], 0u, layer);
		DrawGeometry(_gbufferShader, projection, view, [_config.CoverVisgroup], ["func_detail", "prop_static"], InfoCover, layer);
		DrawGeometry(_gbufferShader, projection, view, [_config.OverlapVisgroup], ["func_detail", "prop_static"], InfoOverlap, layer);

		// Layout writes 1 and mask-visgroup geometry writes 0, so mask brushes lying above layout
		// carve it out of the playspace.
		_maskPlayspace.Bind();
		ClearColor(0f, 0f, 0f, 1f);
		DrawGeometry(_maskShader, projection, view, [_config.LayoutVisgroup], ["func_detail", "prop_static"], InfoPlayspace, layer, maskValue: 1);
		DrawGeometry(_maskShader, projection, view, [_config.MaskVisgroup], ["func_detail", "prop_static"], 0u, layer, maskValue: 0);

		_maskObjectives.Bind();
		ClearColor(0f, 0f, 0f, 1f);
		DrawGeometry(_maskShader, projection, view, [], ["func_bomb_target", "func_hostage_rescue"], InfoPlayspace, layer, maskValue: 1);

		_maskBuyzone.Bind();
		ClearColor(0f, 0f, 0f, 1f);
		DrawGeometry(_maskShader, projection, view, [], ["func_buyzone"], InfoPlayspace, layer, maskValue: 1);

		// The composite pass reads every buffer above; the target must be bound only after all of
		// them are filled.
		if (drawTarget != null)
		{
			drawTarget.Bind();
		}
		else
		{
			GlFrameBuffer.Unbind(_width * _sampleScale, _height * _sampleScale);
		}
		ClearColor(0f, 0f, 0f, 1f);
		GL.Disable(EnableCap.CullFace);
		_compositeShader.Use();
		// Each texture unit matches the integer sent to its sampler uniform, so any unit change
		// must update both and stay distinct.
		_gradient.Bind(1);
		_compositeShader.SetInt("tex_gradient", 1);
		_gbuffer.BindPosition(2);
		_compositeShader.SetInt("gbuffer_position", 2);
		_gbuffer.BindNormal(3);
		_compositeShader.SetInt("gbuffer_normal", 3);
		_gbufferClean.BindInfo(4);
		_compositeShader.SetInt("gbuffer_info", 4);
		_maskPlayspace.BindMask(5);
		_compositeShader.SetInt("umask_playspace", 5);
		_maskObjectives.BindMask(6);
		_compositeShader.SetInt("umask_objectives", 6);
		_maskBuyzone.BindMask(7);
		_compositeShader.SetInt("umask_buyzone", 7);
		_gbufferClean.BindPosition(8);
		_compositeShader.SetInt("gbuffer_clean_position", 8);
		_gbufferClean.BindNormal(12);
		_compositeShader.SetInt("gbuffer_clean_normal", 12);
		_gbufferClean.BindOrigin(11);
		_compositeShader.SetInt("gbuffer_origin", 11);
		_modulate.Bind(10);
		_compositeShader.SetInt("tex_modulate", 10);

		_ssaoRotations.Bind(9);
		_compositeShader.SetInt("ssaoRotations", 9);
		_compositeShader.SetFloat("ssaoScale", _config.AoScale);
		_compositeShader.SetMatrix("projection", projection);
		_compositeShader.SetMatrix("view", view);

		for (var i = 0; i < _ssaoSamples.Length; i++)
		{
			_compositeShader.SetVec3($"samples[{i}]", _ssaoSamples[i]);
		}

		// NWU takes the bounds maxima and SEL the minima.
		_compositeShader.SetVec3("bounds_NWU", new Vector3(_config.MapBounds.MaxX, _config.MapBounds.MaxY, _config.MapBounds.MaxZ));
		_compositeShader.SetVec3("bounds_SEL", new Vector3(_config.MapBounds.MinX, _config.MapBounds.MinY, _config.MapBounds.MinZ));
		_compositeShader.SetVec4("color_objective", _config.Objective.ToVector4());
		_compositeShader.SetVec4("color_buyzone", _config.Buyzone.ToVector4());
		_compositeShader.SetVec4("color_cover", _config.Cover.ToVector4());
		_compositeShader.SetVec4("color_cover2", _config.Cover2.ToVector4());
		_compositeShader.SetVec4("color_ao", _config.AoColor.ToVector4());
		// ObjectiveStripes true sends 0 and false sends 1.
		_compositeShader.SetFloat("blend_objective_stripes", _config.ObjectiveStripes ? 0f : 1f);
		_compositeShader.SetFloat("blend_ao", _config.AmbientOcclusion ? 1f : 0f);
		_compositeShader.SetInt("mssascale", _sampleScale);
		_screenQuad.Draw();
	}

	/// <summary>
	/// Draws every mesh that passes the visgroup and class filters and overlaps the layer's height
	/// range. Mask shaders get a fixed "srcChr" value, and other shaders get "Info".
	/// </summary>
	private void DrawGeometry(
		GlShader shader,
		Matrix4 projection,
		Matrix4 view,
		IReadOnlyCollection<string> visgroups,
		IReadOnlyCollection<string> classnames,
		uint info,
		RadarLayer layer,
		uint? maskValue = null)
	{
		shader.Use();
		shader.SetMatrix("projection", projection);
		shader.SetMatrix("view", view);
		shader.SetMatrix("model", Matrix4.Identity);
		if (maskValue is uint fixedValue)
		{
			shader.SetUInt("srcChr", fixedValue);
		}
		else
		{
			shader.SetUInt("Info", info);
		}

		foreach (GlMesh mesh in _worldMeshes)
		{
			if (!mesh.Matches(visgroups, classnames))
			{
				continue;
			}

			// Min and Max are ordered first, so the filter also works when Min exceeds Max.
			float min = MathF.Min(layer.Min, layer.Max);
			float max = MathF.Max(layer.Min, layer.Max);
			// The overlap test includes its ends: with layer 0..256, a mesh spanning 250..400 is
			// drawn and one spanning 300..400 is skipped.
			if (mesh.MaxY < min || mesh.MinY > max)
			{
				continue;
			}

			shader.SetVec2("origin", mesh.Origin);
			mesh.Draw();
		}
	}

	/// <summary>
	/// Adds world brushes with no classname first, then brush entities under their classname, then
	/// prop models.
	/// </summary>
	private static List<GlMesh> BuildMeshes(VmfDocument vmf, SourceFileSystem files)
	{
		List<GlMesh> meshes = [];
		foreach (Solid solid in vmf.Solids)
		{
			AddMesh(meshes, solid, null, vmf);
		}

		foreach (Entity entity in vmf.Entities)
		{
			foreach (Solid solid in entity.Solids)
			{
				AddMesh(meshes, solid, entity.ClassName, vmf);
			}
		}

		AddModelMeshes(meshes, vmf, files);

		return meshes;
	}

	/// <summary>
	/// Skips solids that yield no triangles. Visgroup ids missing from the map or naming an empty
	/// string are dropped, and the rest compare case-insensitively.
	/// </summary>
	private static void AddMesh(List<GlMesh> meshes, Solid solid, string? classname, VmfDocument vmf)
	{
		List<float> data = solid.BuildTriangleData();
		if (data.Count == 0)
		{
			return;
		}

		HashSet<string> visgroups = solid.VisgroupIds
			.Select(id => vmf.Visgroups.TryGetValue(id, out var name) ? name : "")
			.Where(name => name.Length > 0)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		List<Vec3> glVertices = solid.Vertices.Select(v => v.ToGl()).ToList();
		// Origin is the centre of the solid's bounding box on the GL X/Z plane. The Y extremes
		// give the height range used by the layer filter.
		Vector2 origin = solid.Vertices.Count == 0
			? Vector2.Zero
			: new Vector2(
				(glVertices.Min(v => v.X) + glVertices.Max(v => v.X)) * 0.5f,
				(glVertices.Min(v => v.Z) + glVertices.Max(v => v.Z)) * 0.5f);
		meshes.Add(new GlMesh(
			data.ToArray(),
			visgroups,
			classname,
			origin,
			glVertices.Min(v => v.Y),
			glVertices.Max(v => v.Y)));
	}

	/// <summary>
	/// Models are cached by path, case-insensitively, including failed loads, so each path is
	/// loaded once. The sorted set logs each missing path once, in order.
	/// </summary>
	private static void AddModelMeshes(List<GlMesh> meshes, VmfDocument vmf, SourceFileSystem files)
	{
		var modelCache = new Dictionary<string, SourceModelMesh?>(StringComparer.OrdinalIgnoreCase);
		var missingModels = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (Entity entity in vmf.Entities.Where(IsModelEntity))
		{
			if (!entity.KeyValues.TryGetValue("model", out var model))
			{
				continue;
			}

			if (!modelCache.TryGetValue(model, out SourceModelMesh? cached))
			{
				cached = SourceModelMesh.Load(model, files);
				modelCache[model] = cached;
				if (cached == null)
				{
					missingModels.Add(model);
				}
			}
			if (cached == null)
			{
				continue;
			}

			float[] transformed = TransformModelData(cached.Vertices, entity);
			if (transformed.Length == 0)
			{
				continue;
			}

			Vec3 origin = entity.Origin.ToGl();
			var visgroups = entity.VisgroupIds
				.Select(id => vmf.Visgroups.TryGetValue(id, out var name) ? name : "")
				.Where(name => name.Length > 0)
				.ToHashSet(StringComparer.OrdinalIgnoreCase);
			// A prop's height range is just its origin height, so the layer filter looks only at
			// that point. A prop whose origin lies outside the layer is skipped even if its model
			// reaches into it.
			meshes.Add(new GlMesh(
				transformed,
				visgroups,
				entity.ClassName,
				new Vector2(origin.X, origin.Z),
				origin.Y,
				origin.Y));
		}

		// Referenced counts distinct model paths, loaded counts the ones that loaded, and missing
		// counts the ones that failed.
		var loadedModels = modelCache.Count(kv => kv.Value != null);
		ConsoleLog.Stat("models referenced", modelCache.Count);
		ConsoleLog.Stat("models loaded", loadedModels);
		ConsoleLog.Stat("models missing", missingModels.Count);
		if (missingModels.Count == 0)
		{
			return;
		}

		ConsoleLog.Warning("Some referenced models could not be loaded:");
		foreach (var model in missingModels)
		{
			ConsoleLog.Detail("missing", model);
		}
	}

	private static bool IsModelEntity(Entity entity)
	{
		return entity.ClassName.Equals("prop_static", StringComparison.OrdinalIgnoreCase)
			|| entity.ClassName.Equals("prop_dynamic", StringComparison.OrdinalIgnoreCase)
			|| entity.ClassName.Equals("prop_physics", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Vertex data is six floats per vertex, position then normal. A missing angles key means no
	/// rotation, and a missing or unparsable uniformscale means 1. Parsing uses the invariant
	/// culture, so "0.5" reads as 0.5 in any locale.
	/// </summary>
	private static float[] TransformModelData(float[] source, Entity entity)
	{
		var result = new float[source.Length];
		Vec3 origin = entity.Origin.ToGl();
		Vec3 angles = Vec3.Parse(entity.KeyValues.GetValueOrDefault("angles", "0 0 0"));
		float scale = float.TryParse(entity.KeyValues.GetValueOrDefault("uniformscale", "1"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsedScale) ? parsedScale : 1f;
		for (var i = 0; i < source.Length; i += 6)
		{
			var position = new Vector3(source[i], source[i + 1], source[i + 2]);
			var normal = new Vector3(source[i + 3], source[i + 4], source[i + 5]);
			position = TransformPropPosition(position, origin, angles, scale);
			normal = TransformPropNormal(normal, angles);
			result[i] = position.X;
			result[i + 1] = position.Y;
			result[i + 2] = position.Z;
			result[i + 3] = normal.X;
			result[i + 4] = normal.Y;
			result[i + 5] = normal.Z;
		}

		return result;
	}

	/// <summary>
	/// Scales, rotates about X by -angles.Z, then about Z by angles.X, then about Y by angles.Y,
	/// and translates last. Rotations do not commute, so this order defines the result.
	/// </summary>
	private static Vector3 TransformPropPosition(Vector3 value, Vec3 origin, Vec3 angles, float scale)
	{
		var scaled = value * scale;
		scaled = RotateX(scaled, -DegreesToRadians(angles.Z));
		scaled = RotateZ(scaled, DegreesToRadians(angles.X));
		scaled = RotateY(scaled, DegreesToRadians(angles.Y));
		return scaled + new Vector3(origin.X, origin.Y, origin.Z);
	}

	/// <summary>
	/// Applies the same rotations as positions without scale or translation, then renormalises. A
	/// zero vector is returned unchanged, since normalising it would give NaN.
	/// </summary>
	private static Vector3 TransformPropNormal(Vector3 value, Vec3 angles)
	{
		var rotated = RotateX(value, -DegreesToRadians(angles.Z));
		rotated = RotateZ(rotated, DegreesToRadians(angles.X));
		rotated = RotateY(rotated, DegreesToRadians(angles.Y));
		return rotated.LengthSquared > 0f ? Vector3.Normalize(rotated) : rotated;
	}

	private static float DegreesToRadians(float degrees)
	{
		return degrees * MathF.PI / 180f;
	}

	private static Vector3 RotateX(Vector3 value, float radians)
	{
		var sin = MathF.Sin(radians);
		var cos = MathF.Cos(radians);
		return new Vector3(
			value.X,
			value.Y * cos - value.Z * sin,
			value.Y * sin + value.Z * cos);
	}

	/// <summary>
	/// Rotating (1,0,0) by 90 degrees gives (0,0,-1).
	/// </summary>
	private static Vector3 RotateY(Vector3 value, float radians)
	{
		var sin = MathF.Sin(radians);
		var cos = MathF.Cos(radians);
		return new Vector3(
			value.X * cos + value.Z * sin,
			value.Y,
			-value.X * sin + value.Z * cos);
	}

	private static Vector3 RotateZ(Vector3 value, float radians)
	{
		var sin = MathF.Sin(radians);
		var cos = MathF.Cos(radians);
		return new Vector3(
			value.X * cos - value.Y * sin,
			value.X * sin + value.Y * cos,
			value.Z);
	}

	/// <summary>
	/// Reads colour attachment 0 as RGBA bytes. GL returns rows starting from the bottom of the
	/// image.
	/// </summary>
	private RadarImage ReadFramebuffer(int framebuffer, int width, int height)
	{
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
		GL.ReadBuffer(ReadBufferMode.ColorAttachment0);
		var pixels = new byte[width * height * 4];
		GL.ReadPixels(0, 0, width, height, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
		return RadarImage.FromGlRgba(width, height, pixels);
	}

	/// <summary>
	/// Reads one byte per sample from the integer red channel at supersampled size. It keeps one
	/// sample per output pixel and flips rows, since GL row 0 is the bottom. Example at scale 2
	/// with an 8x8 mask: output (1,0) reads row 7, column 2. Nonzero samples become opaque white
	/// and zero samples transparent black.
	/// </summary>
	private RadarImage ReadMask(GlMaskBuffer mask)
	{
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, mask.Framebuffer);
		GL.ReadBuffer(ReadBufferMode.ColorAttachment0);
		var src = new byte[mask.Width * mask.Height];
		GL.ReadPixels(0, 0, mask.Width, mask.Height, PixelFormat.RedInteger, PixelType.UnsignedByte, src);
		var pixels = new byte[_width * _height * 4];
		for (var y = 0; y < _height; y++)
		{
			for (var x = 0; x < _width; x++)
			{
				var sample = src[(mask.Height - 1 - y * _sampleScale) * mask.Width + x * _sampleScale];
				var i = (y * _width + x) * 4;
				pixels[i] = pixels[i + 1] = pixels[i + 2] = sample == 0 ? (byte)0 : (byte)255;
				pixels[i + 3] = sample == 0 ? (byte)0 : (byte)255;
			}
		}
		return new RadarImage(_width, _height, pixels);
	}

	/// <summary>
	/// Clears depth as well as colour, so every target starts a pass with fresh depth.
	/// </summary>
	private static void ClearColor(float r, float g, float b, float a)
	{
		GL.ClearColor(r, g, b, a);
		GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
	}

	/// <summary>
	/// Meshes are disposed before the window, whose disposal ends the GL context.
	/// </summary>
	public void Dispose()
	{
		foreach (GlMesh mesh in _worldMeshes)
		{
			mesh.Dispose();
		}
		_window.Dispose();
	}
}
