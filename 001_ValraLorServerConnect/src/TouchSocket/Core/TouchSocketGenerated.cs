using System.CodeDom.Compiler;

namespace TouchSocket.Core;
#pragma warning disable

/// <summary>
/// 指定将生成属性与方法。
/// </summary>
[Flags]
internal enum PropertyGenerationOptions : int
{
    All = 0,

    IncludeMethodGetter = 1 << 0,

    IncludeMethodSetter = 1 << 1,

    IncludePropertyGetter = 1 << 2,

    IncludePropertySetter = 1 << 3,
}

[GeneratedCode("TouchSocket.SourceGenerator", "4.2.11.0")]
internal enum PackageBehavior : byte
{

    Ignore=0,

  
    Include=1
}


[Flags]
internal enum TypeMode: int
{
    /// <summary>
    /// 全部
    /// </summary>
    All = -1,
    Self=0,
    Field=1,
    Property=1 << 1,
    MethodReturn=1 << 2,
    MethodParameter=1 << 3
}

#pragma warning restore
