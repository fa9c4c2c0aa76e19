/*
 * Holds three internal string constants recording version numbers, with no behavior of its own.
 */
using System.Reflection;
using Assembly = System.Reflection.Assembly;

class ClumsyDance_ProcessedByFody
{
	internal const string FodyVersion = "6.6.4.0";

	internal const string MethodBoundaryAspect = "2.0.148.0";

	internal const string CalvanexWeaver = "0.0.0.0";
}
