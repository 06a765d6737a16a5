/*
 * Declares the SOAP contract the daemon serves through WCF attributes: each operation is a
 * separate request and reply, and each result comes back as an int or string whose meaning the
 * implementing class decides.
 */
using System.ServiceModel;

namespace RG.BioAcceso.Daemons
{
    /// <summary>
    /// SOAP service the intranet daemon serves.
    /// </summary>
    [ServiceContract]
    public interface IBioAccesoService
    {
        [OperationContract]
        string[] ObtenerDepartamentos(int empresa);

        [OperationContract]
        int ReloadConfig();

        [OperationContract]
        int OpenDoor(int device_index);

        [OperationContract]
        int UpdateEmployee(int device_id, int employee_id, string name_on_device);

        [OperationContract]
        int TransferEmployees(int source_employee_id, int source_device_id, int target_device_id);

        [OperationContract]
        string DeleteEmployee(int employee_id, int device_id);

        [OperationContract]
        int DeleteRecords(int device_id);

        [OperationContract]
        string GetEmployees(int device_id);

        [OperationContract]
        int AllowAccessToEmployee(int employee_id, int device_id);

        [OperationContract]
        int DenyAccessToEmployee(int employee_id, int device_id);

        /// <summary>
        /// WCF writes parameter names into the SOAP message, so renaming any of them, the existing
        /// spellings included, changes the contract clients call; the seven from/until pairs run
        /// Monday to Sunday.
        /// </summary>
        [OperationContract]
        int SetTimeZone(int deviceID, int timeZoneID, int mondaysFrom, int mondaysUntil, int tuesdaysFrom, int tuedaysUntil, int wednesdaysFrom, int wednesdaysUntil, int thursdaysFrom, int thursdaysUntil, int fridaysFrom, int fridaysUntil, int saturdaysFrom, int saturdaysUntil, int sundaysFrom, int sundaysUntil);
    }
}
