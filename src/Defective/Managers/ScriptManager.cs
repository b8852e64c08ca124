/*
 * Provides Startup and Shutdown calls whose bodies are empty, so calling either has no effect.
 */
namespace Defective
{
    public class ScriptManager
    {
        public void Startup()
        {
        }

        public void Shutdown()
        {
        }
    }
}
