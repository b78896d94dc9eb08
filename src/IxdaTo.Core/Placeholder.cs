/*
 * Declares an empty public class with no members or behavior.
 */
namespace IxdaTo.Core;

public class Placeholder
{
}
