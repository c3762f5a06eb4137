// Stand-in for S1API.Entities.NPCPrefabBuilder: collects a custom NPC's identity and default looks.
using S1API.Entities.Appearance;
using UnityEngine;

namespace S1API.Entities
{
    public class NPCPrefabBuilder
    {
        public string Id { get; private set; }
        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public AvatarDefaultsBuilder Appearance { get; } = new();

        public NPCPrefabBuilder WithIdentity(string id, string firstName, string lastName)
        {
            Id = id;
            FirstName = firstName;
            LastName = lastName;
            return this;
        }

        public NPCPrefabBuilder WithAppearanceDefaults(Action<AvatarDefaultsBuilder> configure)
        {
            configure?.Invoke(Appearance);
            return this;
        }

        public class AvatarDefaultsBuilder
        {
            public Color SkinColor { get; set; }
            public Color LeftEyeLidColor { get; set; }
            public Color RightEyeLidColor { get; set; }
            public Color HairColor { get; set; }
            public List<AvatarLayer> FaceLayers { get; } = new();
            public List<AvatarLayer> BodyLayers { get; } = new();
            public List<AvatarLayer> AccessoryLayers { get; } = new();

            public AvatarDefaultsBuilder WithFaceLayer(string path, Color color) => Add(FaceLayers, path, color);
            public AvatarDefaultsBuilder WithBodyLayer(string path, Color color) => Add(BodyLayers, path, color);
            public AvatarDefaultsBuilder WithAccessoryLayer(string path, Color color) => Add(AccessoryLayers, path, color);

            private AvatarDefaultsBuilder Add(List<AvatarLayer> layers, string path, Color color)
            {
                layers.Add(new AvatarLayer(path, color));
                return this;
            }
        }
    }
}
