/*
 * Holds the shared config manager in a static slot that any code can read but only this assembly
 * can assign.
 */
namespace quarinia.config;

public static class QuariNiaConfigProvider
{
    public static QuariNiaConfigManager? Configs { get; internal set; }
}
