using System;

namespace RG.BioAcceso
{
		/// <summary>
		/// Representa un registro de asistencia generado por el bloque de asistencia de una máquina.
		/// </summary>
		public class TARecord
		{
				/// <summary>
				/// Tipos de identificación que el bloque de asistencia de las máquinas de acceso admiten.
				/// </summary>
				public enum AuthenticationTypes:int
				{
						/// <summary>
						/// Huella de evento vertical sin roce con el lector. Es la misma que la huella 1 en el caso del formato 32/100 bloques.
						/// </summary>
						Fingerprint0	=0x00,
						/// <summary>
						/// Huella de evento vertical que viene con roces con el lector.
						/// </summary>
						Fingerprint	=0x01,
						/// <summary>
						/// Huella de evento diagonal.
						/// </summary>
						Fingerprint2	=0x02,
						/// <summary>
						/// Firma mediante código numérico.
						/// </summary>
						PIN		=0x04,
						/// <summary>
						/// Lectura de tarjeta únicamente.
						/// </summary>
						Card		=0x08,
						/// <summary>
						/// Firma que requiere lectura de tarjeta seguida de huella digital.
						/// </summary>
						CardAndFingerprint	=0x09,
						/// <summary>
						/// Reconocimiento facial.
						/// </summary>
						Face		=0x80
				}

				/// <summary>
				/// Tipos de registros de asistencia que el bloque de funciones de asistencia es capaz de almacenar en si mismo. 
				/// No obstante, el sistema de control de asistencia BioAcceso no puede continuar de manera tan detallista,
				/// pues un registro de asistencia puede haberse grabado en el bloque de asistencia cuando el sistema no corre.
				/// En tal caso queda vedado a BioAcceso interpretar si se trata de un registro de salida/entrada o de habilitación 
				/// de horario de almuerzo en aquellas máquinas que soportan dicho bloque. Ante estos casos, el sistema de control
				/// interpretará lo siguiente:
				/// (1) El primer registro de el día en una máquina lo tomará como un registro de entrada, y el segundo como de salida.
				/// (2) En máquinas que tienen el bloque de asistencia habilitado con el tipo de registro de Entrada/Salida/Necesaria elección,
				/// el sistema de control de asistencia tomará los registros del bloque de asistencia de la máquina que tengan N en el caracter
				/// de registro (registros de selección necesaria), y los interpretará como un orden invertido de lo detallado anteriormente
				/// en el caso (1).
				/// (3) Todos los empleados de BioAcceso que tengan el tipo de asistencia en Entrada/Salida/Necesaria elección serán ubicados
				/// en el caso (2). Los demás serán registrados según lo establecido en el caso (1).
				/// </summary>
				public enum RecordTypes:int
				{
						/// <summary>
						/// Entrada.
						/// </summary>
						In		=1,
						/// <summary>
						/// Salida.
						/// </summary>
						Out		=0,	//La salida debe ser siempre un cero porque la entrada es siempre distinta de cero, de tal manera que los
								//eventos sin identificación quedan todos en cero y así se pueden identificar rápido en la consulta SQL
						/// <summary>
						/// A ser seleccionada por el usuario.
						/// </summary>
						UserSelection	=2,
						/// <summary>
						/// Indeterminable.
						/// </summary>
						Indeterminable	=3
				}

				/// <summary>
				/// Identificador del dispositivo donde fué tomado el registro de asistencia.
				/// </summary>
				protected uint device_id;
				/// <summary>
				/// Identificador del empleado que se registró en la máquina.
				/// </summary>
				protected uint employee_id;
				/// <summary>
				/// Fecha donde se tomó el registro de asistencia.
				/// </summary>
				protected DateTime datetime;
				/// <summary>
				/// Tipo de identificación por el que se registró el empleado.
				/// </summary>
				protected AuthenticationTypes authentication_type;
				/// <summary>
				/// Tipo de registro: entrada, salida, habilitación de horario de almuerzo, o indeterminable.
				/// </summary>
				protected int record_type;

				/// <summary>
				/// ID del registro en la base de datos.
				/// </summary>
				public uint ID;

				/// <summary>
				/// Identificador del dispositivo donde el registro fué tomado.
				/// </summary>
				public uint DeviceID
				{
						// DeviceID, EmployeeID, DateTime and AuthType are read-only and set only
						// by the full constructor; with the default constructor they stay at zero,
						// MinValue and Fingerprint0.
						get { return device_id; }
				}

				/// <summary>
				/// Identificador del empleado que efectuó la identificación y tuvo acceso al dispositivo.
				/// </summary>
				public uint EmployeeID
				{
						get { return employee_id; }
				}

				/// <summary>
				/// Fecha del dispositivo cuando el registro fue tomado.
				/// </summary>
				public DateTime DateTime
				{
						// This is the time reported by the device, so it may differ from the
						// server clock.
						get { return datetime; }
				}

				/// <summary>
				/// Tipo de autenticación: huella, tarjeta, contraseña, etc.
				/// </summary>
				public AuthenticationTypes AuthType
				{
						// AuthenticationTypes values are single codes, not combinable flags:
						// CardAndFingerprint is 0x09, its own code, even though it equals Card
						// (0x08) plus Fingerprint (0x01).
						get { return authentication_type; }
				}

				/// <summary>
				/// Tipo de registro: entrada, salida, habilitación de horario de almuerzo, etc.
				/// </summary>
				public int InOutCode
				{
						// Returned as a raw int rather than RecordTypes, so a caller must compare
						// it against the enum values itself and cope with codes the enum does not
						// name.
						get { return record_type; }
				}

				/// <summary>
				/// Constructor por omisión.
				/// </summary>
				public TARecord()
				{
				}

				/// <summary>
				/// Constructor que inicializa un registro de asistencia con los datos básicos del mismo.
				/// </summary>
				/// <param name="device_id">ID del dispositivo donde se produjo el registro.</param>
				/// <param name="employee_id">ID del empleado que se registró en el dispositivo.</param>
				/// <param name="timestamp">Fecha y hora de la máquina en el momento que ocurrió el registro.</param>
				/// <param name="authtype">Forma de identificación por la que se registró el empleado en el dispositivo.</param>
				/// <param name="record_type">Entrada o salida.</param>
				public TARecord(uint device_id, uint employee_id, DateTime timestamp, AuthenticationTypes authtype, int record_type)
				{
						// The values are stored exactly as given and none is checked, so
						// record_type may lie outside RecordTypes (this is why InOutCode is an
						// int).
						this.device_id = device_id;
						this.employee_id = employee_id;
						this.datetime = timestamp;
						this.authentication_type = authtype;
						this.record_type = record_type;
				}

				/// <summary>
				/// Text for traces and logs only; nothing here parses it back.
				/// </summary>
				public override string ToString()
				{
						// The record type is left out of this text, so two records that differ
						// only in entry or exit print the same way.
						return string.Format("Employee: {0} - Device: {1} - Timestamp: {2} - AuthType: {3}", employee_id, device_id, datetime, authentication_type);
				}
		}
}
