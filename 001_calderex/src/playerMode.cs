/*
 * Declares a single-member content source enum and the Normal or Screensaver player mode.
 */
namespace calderex
{
	public enum source { file }

	public enum playerMode { Normal, Screensaver }
}
