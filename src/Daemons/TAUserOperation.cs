using System;

namespace RG.BioAcceso.Daemons
{
		/// <summary>
		/// Una operación realizada a un usuario en el dispositivo cuyo cambio no es registrada en el dispositivo dada la
		/// rigidez de la aplicación que controla al fabricante respectivo.
		/// En otras palabras, esta clase contiene la información pertinente a las operaciones que se deben controlar por parte del
		/// sistema biométrico en la BD por motivos de que los dispositivos no pueden registrar explícitamente estos eventos en su registro de asistencia,
		/// tales como borrado de un usuario del dispositivo y la actualización de su plantilla biométrica.
		/// </summary>
		internal class TAUserOperation
		{
				/// <summary>
				/// Tipos de operaciones soportadas que se producen en el dispositivo y son controladas por la aplicación BioAcceso.
				/// </summary>
				public enum OperationTypes:int
				{
						/// <summary>
						/// Empleado ha sido eliminado de un dispositivo.
						/// </summary>
						UserDeleted		=0x00,
						/// <summary>
						/// Empleado ha sido registrado o enrolado en un dispositivo y se requiere actualizar su plantilla biométrica en la base de datos.
						/// </summary>
						UserEnrolled		=0x01
				}

				/// <summary>
				/// Identificador de la operación que fue controlado por la aplicación en una máquina.
				/// </summary>
				public OperationTypes operation_type;
				/// <summary>
				/// Identificador del usuario que se vió afectado por la operación explicada por operation_type.
				/// </summary>
				public uint userid;
				/// <summary>
				/// Identificador del dispositivo donde se produjo la operación.
				/// </summary>
				public uint device_id;
				/// <summary>
				/// Marca de tiempo en que se realizó la operación.
				/// </summary>
				public DateTime timestamp;

				/// <summary>
				/// Constructor.
				/// </summary>
				/// <param name="operation_type">Tipo de operación.</param>
				/// <param name="userid">ID del empleado afectado.</param>
				/// <param name="device_id">ID del dispositivo donde se produjo el problema.</param>
				/// <param name="timestamp">Marca de tiempo del evento.</param>
				public TAUserOperation(OperationTypes operation_type, uint userid, uint device_id, DateTime timestamp)
				{
						// All fields are public and writable, so the values set here can still be
						// changed afterwards; nothing is validated.
						this.operation_type = operation_type;
						this.userid = userid;
						this.device_id = device_id;
						this.timestamp = timestamp;
				}
		}
}
