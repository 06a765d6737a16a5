using System;
using System.Diagnostics;

namespace RG.BioAcceso
{
		/// <summary>
		/// Evento mediante el cual objetos deseosos de hacerlo pueden llamar al servicio BioAcceso para crear un registro de evento en las bitácoras
		/// del servicio.
		/// </summary>
		public class BioAccesoLoggableEvent
		{
				/// <summary>
				/// Hora de creación del evento.
				/// </summary>
				private DateTime event_time;
				/// <summary>
				/// Mensaje a grabar.
				/// </summary>
				private string message;
				/// <summary>
				/// Categoría del mensaje de evento.
				/// </summary>
				private TraceLevel event_category;

				/// <summary>
				/// Hora de creación del evento.
				/// </summary>
				public DateTime EventTime
				{
						get { return this.event_time; }
				}

				/// <summary>
				/// Mensaje a grabar.
				/// </summary>
				public string Message
				{
						get { return this.message; }
				}

				/// <summary>
				/// Categoría del mensaje de evento.
				/// </summary>
				public TraceLevel EventCategory
				{
						get { return this.event_category; }
				}

	
				/// <summary>
				/// Constructor que especifica la hora del evento para su comparación.
				/// </summary>
				/// <param name="event_category">Categoría del evento.</param>
				/// <param name="message">Mensaje a grabarse en la bitacora.</param>
				public BioAccesoLoggableEvent(TraceLevel event_category, string message)
				{
						// The time is taken when the event is built, not when it is written, so
						// any delay in logging does not change it.
						this.event_time = DateTime.Now;
						this.event_category = event_category;
						this.message = message;
				}
		}
}
