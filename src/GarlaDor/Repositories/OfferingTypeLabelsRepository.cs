using VALRELIO.Entities;
using GarlaDor.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Repositories
{
	/// <summary>
	/// Repositorio para gestionar las etiquetas personalizadas de tipos de ofertamiento.
	/// Proporciona métodos para obtener y actualizar el conjunto primario de etiquetas.
	/// </summary>
	public class OfferingTypeLabelsRepository : Repository<OfferingTypeLabels, ApplicationDbContext>
	{
		/// <summary>
		/// Inicializa una nueva instancia del repositorio de etiquetas de tipos de ofertamiento.
		/// </summary>
		/// <param name="context">Contexto de base de datos de la aplicación.</param>
		/// <param name="logger">Logger para registrar operaciones.</param>
		public OfferingTypeLabelsRepository(ApplicationDbContext context, ILogger<Repository<OfferingTypeLabels, ApplicationDbContext>>? logger)
			: base(context, logger)
		{
		}

		/// <summary>
		/// Obtiene el conjunto primario de etiquetas personalizadas para el sistema de cálculo de ofertamiento.
		/// Este conjunto se utiliza como base para todos los cálculos del sistema.
		/// </summary>
		/// <returns>Conjunto primario de etiquetas personalizadas, o null si no existe.</returns>
		public async Task<OfferingTypeLabels?> GetPrimaryAsync()
		{
			return await _dbSet.FirstOrDefaultAsync(l => l.IsPrimary);
		}

		/// <summary>
		/// Actualiza el conjunto primario de etiquetas personalizadas.
		/// Si no existe un conjunto primario, crea uno nuevo. Si existe, actualiza las etiquetas existentes.
		/// </summary>
		/// <param name="labels">Nuevas etiquetas personalizadas a establecer como primarias.</param>
		/// <returns>Tarea que representa la operación asíncrona de actualización.</returns>
		public async Task UpdatePrimaryAsync(OfferingTypeLabels labels)
		{
			var primary = await _dbSet.FirstOrDefaultAsync(l => l.IsPrimary);

			// Caso 1: Ya existe un registro primario y es el mismo que estamos actualizando
			if (primary != null && primary.Id == labels.Id)
			{
				// Actualizar las etiquetas existentes
				primary.GroupUntil13Label = labels.GroupUntil13Label;
				primary.LunchLabel = labels.LunchLabel;
				primary.LearnTimeLabel = labels.LearnTimeLabel;
				primary.AgLabel = labels.AgLabel;
				primary.LastUpdated = DateTime.Now;
				primary.IsPrimary = true;

				// Marcar como modificado en el contexto
				_context.Entry(primary).State = EntityState.Modified;
			}
			// Caso 2: No existe un registro primario
			else if (primary == null)
			{
				// Configurar como primario y agregar a la base de datos
				labels.IsPrimary = true;
				labels.LastUpdated = DateTime.Now;
				await _dbSet.AddAsync(labels);
			}
			// Caso 3: Existe un registro primario pero es diferente al que estamos actualizando
			else
			{
				// Quitar la marca de primario del registro actual
				primary.IsPrimary = false;

				// Configurar el nuevo registro como primario
				labels.IsPrimary = true;
				labels.LastUpdated = DateTime.Now;

				if (labels.Id > 0)
				{
					// Es un registro existente que estamos marcando como primario
					_context.Entry(labels).State = EntityState.Modified;
				}
				else
				{
					// Es un nuevo registro
					await _dbSet.AddAsync(labels);
				}
			}

			// Guardar todos los cambios
			await _context.SaveChangesAsync();
		}
	}
}
