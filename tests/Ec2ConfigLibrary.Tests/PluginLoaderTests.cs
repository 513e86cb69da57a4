/*
 * Four types are declared here to check how PluginLoader picks plugins. A type counts only if it
 * carries its own Ec2ConfigPluginLoad attribute with Public set to true and also implements
 * IServices2. SamplePlugin is the only type in this assembly that meets both conditions, so
 * ValidateAssembly reports it and TryCreatePluginInstance builds an instance of it.
 */
using System;
using Ec2ConfigLibrary.Model;
using Xunit;

namespace Ec2ConfigLibrary.Tests
{
    [Ec2ConfigPluginLoad(Public = true)]
    public class SamplePlugin : IServices2
    {
        public ThreadPolicy GetThreadPolicy()
        {
            return ThreadPolicy.New;
        }

        public RebootPolicy GetRebootPolicy()
        {
            return RebootPolicy.DoNotReboot;
        }

        public DefaultStatePolicy GetDefaultState()
        {
            return DefaultStatePolicy.Enabled;
        }

        public bool ShouldExecuteBeforeReady()
        {
            return false;
        }

        public void Execute()
        {
        }
    }

    [Ec2ConfigPluginLoad(Public = false)]
    public class PrivatePlugin : SamplePlugin
    {
    }

    /// <summary>
    /// UnmarkedPlugin derives from SamplePlugin but has no attribute of its own, and it is refused.
    /// The check therefore does not count the base class's attribute.
    /// </summary>
    public class UnmarkedPlugin : SamplePlugin
    {
    }

    [Ec2ConfigPluginLoad(Public = true)]
    public class NotAPlugin
    {
    }

    public class PluginLoaderTests
    {
        [Fact]
        public void FindsAndCreatesTheOnePluginOfTheAssembly()
        {
            Type found;
            // ValidateAssembly returns true and the single matching type, even though the refused
            // types sit in the same assembly.
            Assert.True(PluginLoader.ValidateAssembly(typeof(SamplePlugin).Assembly, out found));
            Assert.Equal(typeof(SamplePlugin), found);

            object plugin;
            Assert.True(PluginLoader.TryCreatePluginInstance(found, out plugin));
            Assert.IsType<SamplePlugin>(plugin);
        }

        [Fact]
        public void RefusesTypesWithoutPublicAttributeOrInterface()
        {
            Assert.False(PluginLoader.ValidatePublicType(typeof(PrivatePlugin)));
            Assert.False(PluginLoader.ValidatePublicType(typeof(UnmarkedPlugin)));
            Assert.False(PluginLoader.ValidatePublicType(typeof(NotAPlugin)));

            object plugin;
            // An interface cannot be instantiated, so creation returns false and sets the out
            // value to null.
            Assert.False(PluginLoader.TryCreatePluginInstance(typeof(IServices2), out plugin));
            Assert.Null(plugin);
        }
    }
}
