/// <summary>
/// Извлекает информацию о версии из системы управления версиями.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.6.146.9529")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
internal static class ThisAssembly
{
    
    /// <summary>
    /// Сведения о версии для файла.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.3.61917";
    
    /// <summary>
    /// Информационная версия данной сборки.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.3-beta+f1dd2f62ac";
    
    /// <summary>
    /// Версия данной сборки.
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";

    /// <summary>
    /// Дата фиксации в UTC.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(638694150280000000, System.DateTimeKind.Utc);
    
    /// <summary>
    /// Идентификатор фиксации git из хэширования SHA1.
    /// </summary>
    internal const string GitCommitId = "f1dd2f62aca023b69778fb02cc0d1005ddb4d090";
    
    /// <summary>
    /// Признак того, что версия является предварительной.
    /// </summary>
    internal const bool IsPrerelease = true;
    
    /// <summary>
    /// Признак публичного выпуска.
    /// </summary>
    internal const bool IsPublicRelease = true;
    
    /// <summary>
    /// Конфигурация данной сборки.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    
    /// <summary>
    /// Имя этой сборки.
    /// </summary>
    internal const string AssemblyName = "Resto.Front.Api.TormeTix";
    
    /// <summary>
    /// Заголовок этой сборки.
    /// </summary>
    internal const string AssemblyTitle = "Resto.Front.Api.TormeTix";
    
    /// <summary>
    /// Корневое пространство имен всех объявленных пользовательских типов в данном проекте.
    /// </summary>
    internal const string RootNamespace = "Resto.Front.Api.TormeTix";
}
