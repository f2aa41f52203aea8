// Stand-in for UnityEngine.Rendering's RenderPipeline render requests (engine stand-in: no pipeline, nothing renders).
namespace UnityEngine.Rendering
{
    public abstract class RenderPipeline
    {
        public class StandardRequest
        {
            public RenderTexture destination;
        }

        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => false;
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }
}
