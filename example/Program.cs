// The example host: does the mod loader's and the game's part, and no more, so that the plug-in
// runs here as it would in the game. Run from the root as `dotnet run --project example`, with
// arguments such as `CommandoBody:5` (a body's name and its renderer count) in place of the defaults.
using System;
using System.Linq;
using PrideSkins;
using RoR2;
using UnityEngine;

public static class Program
{
    public static readonly string[] DefaultBodies = { "MageBody:8", "CommandoBody:8", "Bandit2Body:8", "ToolbotBody:8" };

    public static void Main(string[] args)
    {
        var bodies = (args.Length > 0 ? args : DefaultBodies).Select(BuildBody).ToArray();
        var language = StartGame(bodies);

        foreach (var body in bodies)
        {
            Console.WriteLine(body.name);
            foreach (var skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)])
            {
                Console.WriteLine($"  {skin.name} \"{language.GetLocalizedStringByToken(skin.nameToken)}\"");
                foreach (var rendererInfo in skin.rendererInfos)
                    Console.WriteLine($"    {rendererInfo.renderer.gameObject.name}: {rendererInfo.defaultMaterial.name} ({rendererInfo.defaultMaterial.shader.name})");
            }
        }
    }

    /// <summary>
    /// Builds a survivor body from "Name:rendererCount": a ModelLocator whose model holds a
    /// ModelSkinController with one default skin, and one child with a Renderer for each count.
    /// </summary>
    public static GameObject BuildBody(string nameAndRendererCount)
    {
        var parts = nameAndRendererCount.Split(':');
        var body = new GameObject(parts[0]);
        var model = new GameObject(parts[0] + "Model");
        body.AddComponent<ModelLocator>().modelTransform = model.transform;

        // The default skin stands for one loaded with the game's assets, its fields already set.
        var defaultSkin = new SkinDef { name = "Default", nameToken = "DEFAULT_SKIN", rendererInfos = Array.Empty<CharacterModel.RendererInfo>() };
        model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };

        for (var i = 0; i < int.Parse(parts[1]); i++)
        {
            var child = new GameObject("Renderer" + i);
            child.AddComponent<Renderer>();
            child.transform.SetParent(model.transform);
        }
        return body;
    }

    /// <summary>
    /// Hands the bodies to the catalog, loads the plug-in as the loader does, then makes the
    /// catalog available and loads a language, as the game does when it starts.
    /// </summary>
    public static Language StartGame(GameObject[] bodies)
    {
        BodyCatalog.SetBodyPrefabs(bodies);

        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<PrideSkinsPlugin>();
        manager.SendMessage("Start");

        BodyCatalog.availability.MakeAvailable();
        var language = new Language();
        language.LoadStrings();
        return language;
    }
}
