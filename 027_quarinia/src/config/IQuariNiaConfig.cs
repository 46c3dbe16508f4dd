namespace quarinia.config;

/// <summary>
/// Marks a settings class the config manager, the dialog and the renderers work with.
/// </summary>
public interface IQuariNiaConfig
{
}
