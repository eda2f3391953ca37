/*
 * Shows the mesh only during its frame window inside a looping animation cycle. For example, with
 * TotalAnimationTime 1, StartTime 0.25 and Duration 0.25, the renderer is on while the wrapped
 * timer is in [0.25, 0.5).
 */
using UnityEngine;

namespace Tiled2Unity
{
    public class TileAnimator : MonoBehaviour
    {
        public float StartTime = -1;
        public float Duration = -1;
        public float TotalAnimationTime = -1;

        float timer;
        MeshRenderer meshRenderer;

        void Awake()
        {
            meshRenderer = GetComponent<MeshRenderer>();
        }

        // Use this for initialization
        void Start()
        {
            timer = 0;
        }

        // Update is called once per frame
        void Update()
        {
            timer += Time.deltaTime;
            // When TotalAnimationTime is not positive, as with the default of -1, the timer never
            // wraps.
            while (this.TotalAnimationTime > 0 && this.timer > this.TotalAnimationTime)
            {
                timer -= TotalAnimationTime;
            }

            meshRenderer.enabled = timer >= StartTime && timer < StartTime + Duration;
        }
    }
}
