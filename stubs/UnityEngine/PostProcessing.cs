// Stand-in for Unity's Post Processing Stack v1 (UnityEngine.PostProcessing): the behaviour holds its profile
// (a blank one at first, the placeholder for the profile asset) and the profile its vignette settings; nothing
// is drawn.
namespace UnityEngine.PostProcessing
{
    public class VignetteModel
    {
        public struct Settings
        {
            public float intensity;
        }

        public bool enabled;
        public Settings settings;
    }

    public class PostProcessingProfile : ScriptableObject
    {
        public VignetteModel vignette = new VignetteModel();
    }

    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile = new PostProcessingProfile();
    }
}
