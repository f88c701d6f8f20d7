using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace PrideSkins.Tests
{
    /// <summary>
    /// Drives the plug-in through the example host. The stand-ins keep static state as the game
    /// does, so all tests stay in this one class, where xunit runs them one at a time.
    /// </summary>
    public class PrideSkinsPluginTests : IDisposable
    {
        /// <summary>
        /// Addressables names each asset by its key, so this is the shader name that every added
        /// material is expected to carry.
        /// </summary>
        private const string Shader = "RoR2/Base/Shaders/HGStandard.shader";
        /// <summary>
        /// BaseUnityPlugin puts the config under BepInEx/config, relative to the working folder,
        /// and names the file by the plug-in's GUID.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/com.Lannoria.PrideSkins.cfg";

        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly string workingDirectory = Directory.CreateTempSubdirectory("prideskins").FullName;
        private readonly StringWriter log = new StringWriter();

        public PrideSkinsPluginTests()
        {
            Directory.SetCurrentDirectory(workingDirectory);
            Console.SetOut(log);
            // An earlier test has already made the static availability ready. A fresh instance
            // makes CallWhenAvailable callbacks wait for StartGame's MakeAvailable, as they would
            // at game start.
            BodyCatalog.availability = new ResourceAvailability();
        }

        public void Dispose()
        {
            // Returns to the previous folder before the temporary one is deleted together with any
            // config written into it.
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(workingDirectory, true);
        }

        private static SkinDef[] SkinsOf(string bodyName)
        {
            var body = BodyCatalog.FindBodyPrefab(bodyName);
            var skins = body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>().skins;
            // Assert.Same compares references. An added skin must therefore appear in the very
            // array the catalog holds, not in a copy.
            Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)]);
            return skins;
        }

        private static void AssertSkinAdded(string bodyName, string skinName, params (int renderer, string material)[] expected)
        {
            var skins = SkinsOf(bodyName);
            Assert.Equal(new[] { "Default", skinName }, skins.Select(skin => skin.name));
            // Each expected pair becomes a (renderer, material, shader) triple. For example, (7,
            // "…skin.mat") becomes ("Renderer7", "…skin.mat", Shader), and the triples are
            // compared in order against the added skin's rendererInfos.
            Assert.Equal(
                expected.Select(info => ("Renderer" + info.renderer, info.material, Shader)),
                skins[1].rendererInfos.Select(info => (info.renderer.gameObject.name, info.defaultMaterial.name, info.defaultMaterial.shader.name)));
        }

        [Fact]
        public void SkinsAreAddedWithTheBundleMaterialsOnTheNamedRenderers()
        {
            Program.Main(Array.Empty<string>());

            AssertSkinAdded("MageBody", "PrideArti", (7, "Assets/Artificer/Pride arti skin.mat"), (6, "Assets/Artificer/Pride arti skin.mat"));
            AssertSkinAdded("CommandoBody", "Pridemando", (6, "Assets/Commando/New Material.mat"), (3, "Assets/Commando/New Material.mat"), (0, "Assets/Commando/New Material.mat"));
            AssertSkinAdded("Bandit2Body", "BanditPride",
                (0, "Assets/bandit/Banditmain.mat"), (2, "Assets/bandit/Banditmain.mat"), (1, "Assets/bandit/Banditmain.mat"),
                (3, "Assets/bandit/BanditCoat.mat"), (6, "Assets/bandit/BanditCoat.mat"),
                (4, "Assets/bandit/BanditWeapon.mat"), (7, "Assets/bandit/BanditWeapon.mat"));
            AssertSkinAdded("ToolbotBody", "MultPrideOld", (5, "Assets/Mult/Materials/texTrimSheetConstruction2 (3) 1.mat"));
        }

        [Fact]
        public void EveryLanguageLoadNamesTheSkins()
        {
            Program.Main(Array.Empty<string>());
            var language = new Language();
            // A Language created after Main still gets the names, so they are set on every
            // LoadStrings call, not only on the first.
            language.LoadStrings();

            Assert.Equal("Trans Artificer", language.GetLocalizedStringByToken("LANNORIA_SKIN_PRIDEARTI_NAME"));
            Assert.Equal("Trans Commando", language.GetLocalizedStringByToken("LANNORIA_SKIN_PRIDEMANDO_NAME"));
            Assert.Equal("Trans Bandit", language.GetLocalizedStringByToken("LANNORIA_SKIN_BANDITPRIDE_NAME"));
            Assert.Equal("Trans Flag Mul-T", language.GetLocalizedStringByToken("LANNORIA_SKIN_MULTPRIDEOLD_NAME"));
        }

        [Fact]
        public void ConfigIsWrittenAndADisabledSkinIsLeftOut()
        {
            Program.Main(Array.Empty<string>());
            // Bind writes a missing key with Convert.ToString, which gives "True". Each new
            // section ends with a blank line, in the order the sections were bound.
            Assert.Equal(
                new[] { "[PrideArti]", "Enabled = True", "", "[Pridemando]", "Enabled = True", "", "[BanditPride]", "Enabled = True", "", "[MultPrideOld]", "Enabled = True", "" },
                File.ReadAllLines(ConfigPath));

            // Convert.ChangeType reads "false" as false when the file is bound again on the next
            // run.
            File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("[Pridemando]\nEnabled = True", "[Pridemando]\nEnabled = false"));
            Program.Main(Array.Empty<string>());

            Assert.Equal(new[] { "Default" }, SkinsOf("CommandoBody").Select(skin => skin.name));
            Assert.All(new[] { "MageBody", "Bandit2Body", "ToolbotBody" }, body => Assert.Equal(2, SkinsOf(body).Length));
        }

        [Fact]
        public void SkinDefAwakeIsHeldOffOnlyWhileSkinsAreBuilt()
        {
            Program.Main(Array.Empty<string>());

            Assert.Equal(2, SkinsOf("MageBody").Length);
            // SkinDef.Awake clones rendererInfos, which is still null on a new instance. The throw
            // shows that Awake runs again once the skins are built.
            Assert.Throws<NullReferenceException>(() => ScriptableObject.CreateInstance<SkinDef>());
        }

        [Theory]
        [InlineData("MageBody", "missing", "Failed to add \"PrideArti\" skin because \"MageBody\" doesn't exist")]
        [InlineData("CommandoBody", "without ModelLocator", "Failed to add \"Pridemando\" skin to \"CommandoBody\" because it doesn't have \"ModelLocator\" component")]
        [InlineData("Bandit2Body", "without ModelSkinController", "Failed to add \"BanditPride\" skin to \"Bandit2Body\" because it doesn't have \"ModelSkinController\" component")]
        [InlineData("ToolbotBody", "with too few renderers", "Field causing issue: Renderer Infos")]
        public void ABrokenBodyIsLoggedAndTheOtherSkinsAreAdded(string brokenBody, string fault, string warning)
        {
            // The broken body is dropped from the defaults and, except when it is "missing",
            // appended last in one of the faulty forms below.
            var bodies = Program.DefaultBodies.Where(body => !body.StartsWith(brokenBody)).Select(Program.BuildBody).ToList();
            if (fault == "without ModelLocator")
                bodies.Add(new GameObject(brokenBody));
            if (fault == "without ModelSkinController")
            {
                bodies.Add(new GameObject(brokenBody));
                bodies[^1].AddComponent<ModelLocator>().modelTransform = new GameObject("Model").transform;
            }
            if (fault == "with too few renderers")
                bodies.Add(Program.BuildBody(brokenBody + ":5"));

            Program.StartGame(bodies.ToArray());

            Assert.Contains("[Warning:Pride Skins] " + warning, log.ToString());
            Assert.All(bodies.Where(body => body.name != brokenBody), body => Assert.Equal(2, SkinsOf(body.name).Length));
            // Four skins are defined, and only the broken body's skin fails, which leaves 3.
            Assert.Equal(3, BodyCatalog.skins.SelectMany(skins => skins).Count(skin => skin.name != "Default"));
        }
    }
}
