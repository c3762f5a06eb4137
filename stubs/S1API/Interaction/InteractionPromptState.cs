// Stand-in for S1API.Interaction.InteractionPromptState: whether a prompt shows and can be used.
namespace S1API.Interaction
{
    public enum InteractionPromptState
    {
        Enabled,
        Disabled,
        Hidden
    }
}
