/*
 * Declares an empty public class with no fields, members or behaviour.
 */
namespace calderex
{
	public class Plantilla
	{
	}
}
