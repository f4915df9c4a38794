/*
 * Collects the PLS concentrations for one spectrum and ranks them lazily. Add marks the order
 * stale, and either indexer re-sorts before reading.
 */
using Obrinex.Spectroscopy;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obrinex.PlsnLib {

	public class PlsResult : IEnumerable<PlsConcentration> {

		private readonly List<PlsConcentration> concentrations;
		private readonly Dictionary<string, PlsConcentration> concentrations_by_name;
		private bool is_sorted;

		public Spectrum Spectrum { get; }

		public PlsResult(Spectrum spectrum) {
			this.concentrations = [];
			this.concentrations_by_name = [];
			this.Spectrum = spectrum;
		}

		/// <summary>
		/// Names must be unique, because Dictionary.Add throws on a repeated name.
		/// </summary>
		public void Add(PlsConcentration concentration) {

			this.is_sorted = false;

			this.concentrations.Add(concentration);
			this.concentrations_by_name.Add(concentration.Name, concentration);
		}

		/// <summary>
		/// Sorts by PlsConcentration's own ordering, then reverses into descending order, and
		/// stores each item's 0-based position as its ranking.
		/// </summary>
		private void Sort() {

			if (this.is_sorted) {
				return;
			}

			this.concentrations.Sort();
			this.concentrations.Reverse();

			for (var i = 0; i < this.concentrations.Count; i++) {
				this.concentrations[i].SetRanking(i);
			}

			this.is_sorted = true;
		}

		public PlsConcentration this[int ranking] {
			get {
				Sort();
				return this.concentrations[ranking];
			}
		}

		public PlsConcentration this[string name] {
			get {
				Sort();
				return this.concentrations_by_name[name];
			}
		}

		/// <summary>
		/// Does not call Sort, so items come in insertion order unless an indexer has sorted them
		/// since the last Add.
		/// </summary>
		public IEnumerator<PlsConcentration> GetEnumerator() {

			foreach (var item in this.concentrations) {
				yield return item;
			}
		}

		public int Count {
			get { return this.concentrations.Count; }
		}

		IEnumerator IEnumerable.GetEnumerator() {

			return GetEnumerator();
		}
	}
}
