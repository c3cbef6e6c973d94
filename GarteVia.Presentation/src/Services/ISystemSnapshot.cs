using GarteVia.Core.SystemModel;

namespace GarteVia.Presentation.Services;

/// <summary>
/// The detected condition of the machine.
/// </summary>
public interface ISystemSnapshot
{
	/// <summary>
	/// Null until a detection pass has produced a model.
	/// </summary>
	SystemInfo? Current { get; }

	/// <summary>
	/// Whether the pass that set <see cref="Current"/> went through. Defaults true so an implementation that only knows the model is not forced to say otherwise.
	/// </summary>
	public bool IsComplete => true;

	/// <summary>Marks the model as done.</summary>
	public void Complete() { }
}
