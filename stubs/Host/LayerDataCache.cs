// Stand-in for the host application (Perseus): the per-layer plug-in data cache (kept through the
// configuration provider) and the static DataContract serializer helper.
using System;
using System.IO;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Common.Manager
{
    public partial interface ILayerDataCache<T> where T : class
    {
        /// <summary>The layer's parameters, or null when it has none.</summary>
        T GetParameters(ITileLayer layer);
        /// <summary>The layer's parameters, made (new T) and stored when it has none.</summary>
        T GetOrCreateParameters(ITileLayer layer);
        void SetParameters(ITileLayer layer, T parameters);
    }

    /// <summary>Keeps each layer's parameters of one plug-in in the configuration provider.</summary>
    public partial class LayerDataCache<T> : ILayerDataCache<T> where T : class, new()
    {
        private readonly IConfigurationProvider configurationProvider;
        private readonly Guid pluginGuid;
        private readonly object sync = new object();

        public LayerDataCache(IConfigurationProvider configurationProvider, Guid pluginGuid)
        {
            this.configurationProvider = configurationProvider;
            this.pluginGuid = pluginGuid;
        }

        public T GetParameters(ITileLayer layer)
        {
            return configurationProvider.GetLayerData(pluginGuid, layer.Guid) as T;
        }

        public T GetOrCreateParameters(ITileLayer layer)
        {
            lock (sync)
            {
                T parameters = GetParameters(layer);
                if (parameters == null)
                {
                    parameters = new T();
                    SetParameters(layer, parameters);
                }
                return parameters;
            }
        }

        public void SetParameters(ITileLayer layer, T parameters)
        {
            configurationProvider.StoreLayerData(pluginGuid, configurationProvider.ProjectFolder, layer, parameters);
        }
    }
}

namespace RENDARIO.Applications.Common.Utils
{
    /// <summary>Writes and reads objects as DataContract XML.</summary>
    public static partial class DataContractSerializer
    {
        public static void Serialize(Stream stream, object obj)
        {
            new System.Runtime.Serialization.DataContractSerializer(obj.GetType()).WriteObject(stream, obj);
        }

        public static T Deserialize<T>(Stream stream)
        {
            return (T)new System.Runtime.Serialization.DataContractSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
