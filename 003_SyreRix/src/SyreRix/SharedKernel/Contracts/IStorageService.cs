/*
 * Stores app settings under ApplicationProperties keys, either as strings or as typed values, with
 * a caller-supplied default for reads.
 */
using SharedKernel.GlobalModels;

namespace SyreRix.SharedKernel.Contracts
{
    public interface IStorageService
    {
        string Get(ApplicationProperties key, string defaultValue = null);
        void Set(ApplicationProperties key, string value);
        T Get<T>(ApplicationProperties key, T defaultValue = default(T));
        void Set<T>(ApplicationProperties key, T value);
        void Delete(ApplicationProperties key);
    }
}
