using System;
using Microsoft.Extensions.DependencyInjection;

namespace Sitecore.ZalneVio.Configuration
{
    /// <summary>
    /// A type whose JSON shape is a part of the module file (*.module.json).
    /// </summary>
    public interface IModuleFileJsonSchemaPart
    {
    }

    /// <summary>
    /// One registered part of the module file schema; a schema writer resolves them all.
    /// </summary>
    public class ModuleFileJsonSchemaPart
    {
        public ModuleFileJsonSchemaPart(Type partType)
        {
            PartType = partType;
        }

        public Type PartType { get; }
    }

    public static class ModuleFileJsonSchemaExtensions
    {
        public static IServiceCollection AddModuleFileJsonSchemaPart<T>(this IServiceCollection services)
            where T : IModuleFileJsonSchemaPart
        {
            return services.AddSingleton(new ModuleFileJsonSchemaPart(typeof(T)));
        }
    }
}
