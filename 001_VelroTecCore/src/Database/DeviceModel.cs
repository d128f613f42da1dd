/*
 * Lists the device models and declares a renameable registry record that has an id, a field and
 * JSON output.
 */
using VelroTec.Core.Formato;

namespace VelroTec.Core.Database;

public enum DeviceModel { MyChron6, MyChron5, Unknown, Alfano6 }

public interface IRegistryRecord
{
    Guid Id { get; }
    string Name { get; set; }
    DatabaseField Field { get; }

    void Renamed(string old);

    string ToJson();
}
