// Stand-in for the Standard Assets' image effect Twirl (UnityStandardAssets.ImageEffects): a behaviour
// that keeps its radius and center; nothing is drawn.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public class Twirl : MonoBehaviour
    {
        public Vector2 radius = new Vector2(0.3f, 0.3f);
        public Vector2 center = new Vector2(0.5f, 0.5f);
    }
}
