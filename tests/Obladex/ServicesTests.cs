// Job 18: a mod offers a service under its own plugin GUID and other mods find it by id and version.
using BepInEx;
using Obladex.Services;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// This plugin's GUID is the prefix of the service id, so the service belongs to it.
    /// </summary>
    [BepInPlugin("tests.services", "Services test", "1.0.0")]
    public class ServicesTestPlugin : BaseUnityPlugin
    {
    }

    public interface IGreeter
    {
        string Greet(string name);
    }

    public class Greeter : IGreeter
    {
        public string Greet(string name) => "Hello " + name;
    }

    public class ServicesTests
    {
        [Fact]
        public void A_provided_service_reaches_waiters_and_finders_that_ask_for_its_version()
        {
            World.Start();
            // Creating the plugin makes its GUID known as installed, which the messages below
            // name.
            new GameObject("Tests.Services").AddComponent<ServicesTestPlugin>();
            IGreeter early = null;
            // A waiter may be registered before the service exists. It is called once a matching
            // version is provided.
            Assert.True(ModServices.WhenAvailable<IGreeter>("tests.services/greeter", "1.0.0", g => early = g));
            // Providing under the GUID of a plugin that is not loaded is refused.
            Assert.False(ModServices.Provide<IGreeter>("tests.absent/greeter", new Greeter(), "1.2.0"));

            // Version 1.2.0 satisfies the waiter's minimum of 1.0.0, so the waiter receives the
            // service at once.
            Assert.True(ModServices.Provide<IGreeter>("tests.services/greeter", new Greeter(), "1.2.0"));
            Assert.Equal("Hello Ann", early.Greet("Ann"));
            Assert.True(ModServices.TryGet("tests.services/greeter", "1.0.0", out IGreeter found));
            Assert.Same(early, found);
            // No lookup succeeds when the provided 1.2.0 is older than the 2.0.0 asked for.
            Assert.False(ModServices.TryGet("tests.services/greeter", "2.0.0", out found));
            Assert.Equal("'tests.services/greeter': version 1.2.0 is older than the 2.0.0 you need (update Services test (tests.services))", ModServices.WhyMissing<IGreeter>("tests.services/greeter", "2.0.0"));
            Assert.Equal("'tests.services/absent': tests.services is installed but does not provide it (not yet, or not in this version)", ModServices.WhyMissing("tests.services/absent"));
            // An id that is already provided cannot be provided again, even with a newer version.
            Assert.False(ModServices.Provide<IGreeter>("tests.services/greeter", new Greeter(), "1.3.0"));
        }
    }
}
