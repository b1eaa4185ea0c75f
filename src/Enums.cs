/*
 * Enumerations for stub handling, debug symbol format and the scripting runtime in use.
 */
namespace AlreTro
{
    public enum StubAction
    {
        None,
        IfNotUsed,
        Force
    }

    public enum SymbolType
    {
        Mdb,
        Pdb
    }

    public enum DotnetRuntime
    {
        Undefined,
        Il2Cpp,
        Mono
    }

}
