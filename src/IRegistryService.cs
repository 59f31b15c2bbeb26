using Microsoft.Win32;

/// <summary>
/// Interface for Registry service
/// </summary>
public interface IRegistryService
{
    /// <summary>
    /// Gets a value stored in the Registry
    /// </summary>
    /// <typeparam name="TResult"></typeparam>
    /// <param name="strKey"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    TResult GetValue<TResult>(string strKey, string name);
}
