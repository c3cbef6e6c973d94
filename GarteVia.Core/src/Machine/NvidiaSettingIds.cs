using System.Text.Json;

namespace GarteVia.Core.Machine;

/// <summary>NVIDIA driver settings the centre can see and change, by their (undocumented) ids.</summary>
public static class NvidiaSettingIds
{
	/// <summary>Driver frame rate cap.</summary>
	public const uint MaxFrameRate = 0x10835002;

	/// <summary>VSync mode.</summary>
	public const uint VerticalSync = 0x00A879CF;

	/// <summary>VSync from the application.</summary>
	public const uint VerticalSyncApplication = 0x60925292;

	/// <summary>VSync Force Off.</summary>
	public const uint VerticalSyncForceOff = 0x08416747;

	/// <summary>VSync Force On.</summary>
	public const uint VerticalSyncForceOn = 0x47814940;

	/// <summary>VSync Half Refresh Rate.</summary>
	public const uint VerticalSyncHalf = 0x32610244;

	/// <summary>VSync Third Refresh Rate.</summary>
	public const uint VerticalSyncThird = 0x71271021;

	/// <summary>VSync Quarter Refresh Rate.</summary>
	public const uint VerticalSyncQuarter = 0x13245256;

	/// <summary>VSync Fast Sync.</summary>
	public const uint VerticalSyncFast = 0x18888888;

	/// <summary>Refresh rate preference.</summary>
	public const uint PreferredRefreshRate = 0x0064B541;

	/// <summary>Highest Available refresh rate.</summary>
	public const uint PreferredRefreshRateHighest = 0x00000001;

	/// <summary>Max pre-rendered frames.</summary>
	public const uint MaxPrerenderedFrames = 0x007BA09E;

	/// <summary>Power management mode.</summary>
	public const uint PowerManagementMode = 0x1057EB71;

	/// <summary>The value for "Prefer maximum performance".</summary>
	public const uint PreferMaximumPerformance = 0x00000001;

	/// <summary>Shader cache size.</summary>
	public const uint ShaderCacheSize = 0x00AC8497;

	/// <summary>The value for an unlimited shader cache.</summary>
	public const uint ShaderCacheUnlimited = 0xFFFFFFFF;

	/// <summary>Transparency Supersampling.</summary>
	public const uint TransparencySupersampling = 0x10D48A85;

	/// <summary>The value for Transparency Supersampling "All".</summary>
	public const uint TransparencySupersamplingAll = 0x00000008;

	/// <summary>Whether the driver controls the texture filtering LOD bias.</summary>
	public const uint DriverControlledLodBias = 0x00638E8F;

	/// <summary>Texture filtering LOD bias, in eighths.</summary>
	public const uint LodBias = 0x00738E8F;

	/// <summary>Texture filtering quality.</summary>
	public const uint TextureFilteringQuality = 0x00CE2691;

	/// <summary>The value for High Quality texture filtering.</summary>
	public const uint TextureFilteringHighQuality = 0xFFFFFFF6;

	/// <summary>The value for Performance texture filtering.</summary>
	public const uint TextureFilteringPerformance = 0x0000000A;

	/// <summary>The value for High Performance texture filtering.</summary>
	public const uint TextureFilteringHighPerformance = 0x00000014;

	/// <summary>The Vertical sync values that cap the frame rate: Force On and the half, third and quarter refresh rates.</summary>
	public static bool VerticalSyncCaps(uint value) => value is VerticalSyncHalf or VerticalSyncForceOn or VerticalSyncThird or VerticalSyncQuarter;

	/// <summary>The LOD bias as displayed: the driver's signed value in eighths.</summary>
	public static string LodBiasText(uint value) => (unchecked((int)value) / 8.0).ToString("+0.0000;-0.0000;0.0000", System.Globalization.CultureInfo.InvariantCulture);
}
