/*
 * Reads the open-source license list from an embedded JSON resource on first use and caches it in
 * the instance. A missing resource or JSON that deserializes to null produces an empty list, which
 * is cached as well, so the resource is not read again.
 */
using SimOs.Models;
using System.Reflection;

namespace SimOs.Services
{
    [ServiceRegistration(Lifetime.Singleton)]
    public class LicenseService
    {
        /// <summary>
        /// Null until GetLicenses has run once.
        /// </summary>
        private List<OpenSourceLicense>? _licenses;

        public IReadOnlyList<OpenSourceLicense> GetLicenses()
        {
            if (_licenses is not null)
                return _licenses;

            var assembly = Assembly.GetExecutingAssembly();
            const string resourceName = "SimOs.Licenses.all-licenses.json";

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                _licenses = [];
                return _licenses;
            }

            using var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();

            // Deserializes through the generated LicenseJsonContext metadata instead of
            // reflection-based serialization.
            _licenses = System.Text.Json.JsonSerializer.Deserialize<List<OpenSourceLicense>>(json, LicenseJsonContext.Default.ListOpenSourceLicense)
                        ?? [];

            return _licenses;
        }
    }
}
