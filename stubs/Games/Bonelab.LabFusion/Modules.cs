// Stand-in for LabFusion's module SDK (LabFusion.SDK.Modules) and message serialization
// (LabFusion.Network.Serialization): modules register message handlers; a message's data writes and reads
// itself through one INetSerializer interface (a writer or a reader of bytes).
using System;
using System.Collections.Generic;
using System.IO;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using MelonLoader;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    /// <summary>
    /// Only float values can be serialized in this stub, unlike LabFusion's INetSerializer, which
    /// also has SerializeValue overloads for other types such as integers, strings and byte arrays.
    /// </summary>
    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref float value);
    }

    internal sealed class NetWriter : INetSerializer
    {
        private readonly BinaryWriter _w;
        private readonly MemoryStream _ms = new MemoryStream();
        public NetWriter() { _w = new BinaryWriter(_ms); }
        public bool IsReader => false;
        public void SerializeValue(ref float value) => _w.Write(value);
        public byte[] ToArray() { _w.Flush(); return _ms.ToArray(); }
    }

    internal sealed class NetReader : INetSerializer
    {
        private readonly BinaryReader _r;
        public NetReader(byte[] bytes) { _r = new BinaryReader(new MemoryStream(bytes)); }
        public bool IsReader => true;
        public void SerializeValue(ref float value) => value = _r.ReadSingle();
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }
        public abstract ConsoleColor Color { get; }
        protected virtual void OnModuleRegistered() { }
        protected virtual void OnModuleUnregistered() { }
        internal void Register() => OnModuleRegistered();
    }

    public static class ModuleManager
    {
        public static readonly List<Module> Modules = new List<Module>();
        public static void RegisterModule<T>() where T : Module, new()
        {
            var module = new T();
            Modules.Add(module);
            module.Register();
            MelonLogger.Msg($"Registered module {module.Name} v{module.Version} by {module.Author}");
        }
    }

    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);
        internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        internal static readonly Dictionary<Type, ModuleMessageHandler> Handlers = new Dictionary<Type, ModuleMessageHandler>();
        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers[typeof(T)] = new T();
    }
}
