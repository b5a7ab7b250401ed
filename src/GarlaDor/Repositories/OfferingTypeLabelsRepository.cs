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
	/// Repository für die eigenen Bezeichnungen der Angebotstypen.
	/// Bietet Methoden zum Lesen und Aktualisieren des primären Bezeichnungssatzes.
	/// </summary>
	public class OfferingTypeLabelsRepository : Repository<OfferingTypeLabels, ApplicationDbContext>
	{
		/// <summary>
		/// Initialisiert eine neue Instanz des Repositorys für Angebotstyp-Bezeichnungen.
		/// </summary>
		/// <param name="context">Datenbankkontext der Anwendung.</param>
		/// <param name="logger">Logger für die Protokollierung.</param>
		public OfferingTypeLabelsRepository(ApplicationDbContext context, ILogger<Repository<OfferingTypeLabels, ApplicationDbContext>>? logger)
			: base(context, logger)
		{
		}

		/// <summary>
		/// Liefert den primären Satz eigener Bezeichnungen für die Angebotsberechnung.
		/// Dieser Satz ist die Grundlage aller Berechnungen.
		/// </summary>
		/// <returns>Der primäre Bezeichnungssatz oder null, wenn keiner existiert.</returns>
		public async Task<OfferingTypeLabels?> GetPrimaryAsync()
		{
			return await _dbSet.FirstOrDefaultAsync(l => l.IsPrimary);
		}

		/// <summary>
		/// Aktualisiert den primären Satz eigener Bezeichnungen.
		/// Gibt es noch keinen primären Satz, wird einer angelegt; sonst werden die vorhandenen Bezeichnungen aktualisiert.
		/// </summary>
		/// <param name="labels">Neue Bezeichnungen, die primär werden sollen.</param>
		/// <returns>Task der asynchronen Aktualisierung.</returns>
		public async Task UpdatePrimaryAsync(OfferingTypeLabels labels)
		{
			var primary = await _dbSet.FirstOrDefaultAsync(l => l.IsPrimary);

			// Fall 1: Ein primärer Eintrag existiert und ist der zu aktualisierende
			if (primary != null && primary.Id == labels.Id)
			{
				// Vorhandene Bezeichnungen aktualisieren
				primary.GroupUntil13Label = labels.GroupUntil13Label;
				primary.LunchLabel = labels.LunchLabel;
				primary.LearnTimeLabel = labels.LearnTimeLabel;
				primary.AgLabel = labels.AgLabel;
				primary.LastUpdated = DateTime.Now;
				primary.IsPrimary = true;

				// Im Kontext als geändert markieren
				_context.Entry(primary).State = EntityState.Modified;
			}
			// Fall 2: Es gibt keinen primären Eintrag
			else if (primary == null)
			{
				// Als primär markieren und der Datenbank hinzufügen
				labels.IsPrimary = true;
				labels.LastUpdated = DateTime.Now;
				await _dbSet.AddAsync(labels);
			}
			// Fall 3: Ein anderer Eintrag ist primär
			else
			{
				// Primär-Markierung des bisherigen Eintrags entfernen
				primary.IsPrimary = false;

				// Den neuen Eintrag als primär markieren
				labels.IsPrimary = true;
				labels.LastUpdated = DateTime.Now;

				if (labels.Id > 0)
				{
					// Ein vorhandener Eintrag wird primär
					_context.Entry(labels).State = EntityState.Modified;
				}
				else
				{
					// Ein neuer Eintrag
					await _dbSet.AddAsync(labels);
				}
			}

			// Alle Änderungen speichern
			await _context.SaveChangesAsync();
		}
	}
}
