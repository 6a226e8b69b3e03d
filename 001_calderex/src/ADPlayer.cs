/*
 * Declares the ADPlayer class, which holds no state or behavior yet.
 */
namespace calderex
{
    internal class ADPlayer
    {
        public ADPlayer()
        {
        }
    }
}
