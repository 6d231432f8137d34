/*
 * Keeps a fixed-size most-recent-first list of vehicle tiles, padded with placeholder tiles, and
 * stores it under numbered per-slot registry subkeys of the current user. The constructor fills
 * every slot with placeholders, and Clear reloads the list through LoadList. LoadList resolves the
 * stored ids against the proxy's ECU catalogue, rebuilds tiles and re-adds them through AddC
 * before padding the rest. AddC and RemoveC rewrite the whole registry list through SaveList
 * whenever a real tile changes. When debug logging is on, both also run CheckIntegrity and throw
 * FailureException if the size or uniqueness rules are broken.
 */
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Models;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Britetec
{
	/// <summary>
	/// Lista ostatnio używanych wozów.
	/// </summary>
	public sealed class LatestVehicleList : ObservableCollection<ATVehicleTile>
	{
		/// <summary>
		/// Whether debug level is enabled also decides whether AddC and RemoveC run the integrity
		/// check.
		/// </summary>
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Maximum number of slots, and the number of numbered registry subkeys that SaveList
		/// clears and LoadList reads.
		/// </summary>
		private readonly int _windowsSize;
		private readonly MwProxy _mwProxy;

		/// <summary>
		/// Inicjuje nową instancję klasy <see cref="LatestVehicleList"/>.
		/// </summary>
		/// <param name="windowsSize">Rozmiar okna.</param>
		/// <param name="mwProxy">Referencja do klasy MwProxy.</param>
		/// <exception cref="ArgumentException"><paramref name="windowsSize"/> jest mniejsze niż 0.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="mwProxy"/> jest <see langword="null"/>.</exception>
		public LatestVehicleList(int windowsSize, MwProxy mwProxy)
		{
			// Zero is accepted and gives a list with no slots.
			if (windowsSize < 0)
			{
				throw new ArgumentException("Nowo tworzony obiekt ATVehicleList musi mieć rozmiar co najmniej 0!");
			}
			else
			{
				this._windowsSize = windowsSize;
			}

			this._mwProxy = mwProxy ?? throw new ArgumentNullException();

			// The constructor only pads with placeholders; stored vehicles appear only after Clear
			// runs LoadList.
			this.ClearWithDummyTiles();
		}

		/// <summary>
		/// Dodaje wóz na pierwszą pozycję listy.
		/// </summary>
		/// <param name="element">Wóz.</param>
		public void AddC(ATVehicleTile element)
		{
			// Position 0 is the most recent entry.
			this.AddC(0, element);
		}

		/// <summary>
		/// Dodaje wóz o okreslonej pozycji w liście.
		/// </summary>
		/// <param name="position">Numer pozycji.</param>
		/// <param name="element">Wóz.</param>
		/// <exception cref="ArgumentException"><paramref name="position"/> jest mniejsze niż 0.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="element"/> jest <see langword="null"/>.</exception>
		/// <exception cref="FailureException">Spójność danych została naruszona.</exception>
		public void AddC(int position, ATVehicleTile element)
		{
			if (position < 0)
			{
				throw new ArgumentException("Pozycja wozu musi być o numerze co najmniej 0!");
			}

			if (element == null)
			{
				throw new ArgumentNullException("Do ATVehicleList można dodawać tylko obiekty ATVehicle!");
			}

			// An equal real tile already in the list is taken out first, so the vehicle moves to
			// the new position instead of appearing twice; placeholder tiles are not deduplicated.
			int i = this.IndexOf(element);

			if (i >= 0 && !element.IsDummyTile)
			{
				if (_logger.IsDebugEnabled)
				{
					_logger.Debug("Próba dodania istniejacego elementu.");
				}

				this.RemoveAt(i);
			}

			// When the list is full the last slot is dropped before inserting, so Count never
			// grows past the window; e.g. window 3 holding [A,B,C], adding D at 0 removes C and
			// gives [D,A,B].
			if (this.CountC() == this._windowsSize)
			{
				this.Remove(this[this._windowsSize - 1]);
			}

			try
			{
				// Insert accepts indexes up to Count, so the catch runs only when position is
				// beyond the end; the tile is then appended, e.g. Count 2 and position 5 gives
				// listSize 1 and an insert at index 2.
				this.Insert(position, element);
			}
			catch (ArgumentOutOfRangeException)
			{
				if (_logger.IsDebugEnabled)
				{
					_logger.Debug("Próba dodania poza zakresem.");
				}

				int listSize = this.CountC() - 1;

				if (listSize < position)
				{
					if (_logger.IsDebugEnabled)
					{
						_logger.Debug("listSize < position: {0} < {1}", listSize, position);
					}

					this.Insert(listSize + 1, element);
				}
			}

			// Only real tiles are persisted; if saving throws, the error is logged, the tile is
			// taken out of the list again and nothing is rethrown.
			if (!element.IsDummyTile)
			{
				try
				{
					this.SaveList();
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Nie udalo sie zapisac pojazdu " + element + " na liscie.");
					this.Remove(element);
				}
			}

			// Integrity is verified only when debug logging is on; otherwise a broken list goes
			// unnoticed here.
			if (_logger.IsDebugEnabled && !this.CheckIntegrity())
			{
				throw new FailureException();
			}
		}

		/// <summary>
		/// Usuwa wóz z listy.
		/// </summary>
		/// <param name="element">wóz.</param>
		/// <exception cref="FailureException">Uszkodzona spójność danych.</exception>
		/// <exception cref="ArgumentNullException">Parametr nie może być <see langword="null"/>!.</exception>
		/// <exception cref="NotFoundElementException">Nie znaleziono elementu do usunięcia.</exception>
		public void RemoveC(ATVehicleTile element)
		{
			if (element == null)
			{
				throw new ArgumentNullException();
			}

			// Remove returns false when no equal tile is present, which is reported as
			// NotFoundElementException rather than ignored.
			if (!this.Remove(element))
			{
				throw new NotFoundElementException();
			}

			// Removing a placeholder leaves the registry untouched.
			if (!element.IsDummyTile)
			{
				this.SaveList();
			}

			if (_logger.IsDebugEnabled && !this.CheckIntegrity())
			{
				throw new FailureException();
			}
		}

		/// <summary>
		/// Zwraca liczbę elementów tej kolekcji.
		/// </summary>
		/// <returns>liczba wozów.</returns>
		public int CountC()
		{
			int count = this.Count;
			return count;
		}

		/// <summary>
		/// Usuwa elementy z tej kolekcji i wczytuje listę ponownie z rejestru.
		/// </summary>
		public new void Clear()
		{
			base.Clear();
			this.LoadList();
		}

		/// <summary>
		/// Zwraca element o indeksie.
		/// </summary>
		/// <param name="index">indeks.</param>
		/// <returns>Element o indeksie.</returns>
		public ATVehicleTile ElementAt(int index)
		{
			// Enumerable.ElementAt throws ArgumentOutOfRangeException for an index outside
			// 0..Count-1.
			ATVehicleTile vehicle = Enumerable.ElementAt(this, index);
			return vehicle;
		}

		/// <summary>
		/// Zwraca string opisujący stan kolekcji.
		/// </summary>
		/// <returns>string.</returns>
		public override string ToString()
		{
			return base.ToString();
		}

		/// <summary>
		/// Sprawdza spójność danych.
		/// </summary>
		/// <returns><see langword="true"/> w przypadku prawidłowych danych, <see langword="false"/> - w przeciwnym wypadku.</returns>
		public bool CheckIntegrity()
		{
			// A list is valid only if it fits the window and contains no repeated real tile.
			if (this._windowsSize < 0)
			{
				return false;
			}

			if (this.Count > this._windowsSize)
			{
				return false;
			}

			if (!this.CheckUnique())
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Compares every pair; once the tile at i is a placeholder its comparisons are skipped, so
		/// several placeholders may coexist.
		/// </summary>
		private bool CheckUnique()
		{
			for (int i = 0; i < this.Count - 1; i++)
			{
				for (int j = i + 1; j < this.Count; j++)
				{
					if (this[i].IsDummyTile)
					{
						break;
					}

					if (this[i].Equals(this[j]))
					{
						return false;
					}
				}
			}

			return true;
		}

		private void ClearWithDummyTiles()
		{
			// Inserting at index 0 windowsSize times leaves exactly windowsSize placeholders.
			base.Clear();
			for (int i = 0; i < this._windowsSize; i++)
			{
				this.Insert(0, new ATVehicleTile());
			}
		}

		private void SaveList()
		{
			// Every slot subkey is deleted first, with missing keys ignored, so slots beyond the
			// current Count do not keep stale data.
			for (int i = 0; i < this._windowsSize; i++)
			{
				Registry.CurrentUser.DeleteSubKey("Software\\Pribenor\\Britetec\\Latest\\No" + i.ToString(), false);
			}

			for (int i = 0; i < this.Count; i++)
			{
				// One subkey is created per list index; a placeholder's slot stays an empty subkey
				// with no values.
				using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("Software\\Pribenor\\Britetec\\Latest\\No" + i.ToString()))
				{
					if (!this[i].IsDummyTile)
					{
						ATProtocol protocol = this[i].VehicleModel;
						registryKey.SetValue("BrandId", protocol.Brand.Id, RegistryValueKind.DWord);
						registryKey.SetValue("ModelId", protocol.Model.Id, RegistryValueKind.DWord);
						registryKey.SetValue("EngineId", protocol.Engine.Id, RegistryValueKind.DWord);
						registryKey.SetValue("EcuId", protocol.Ecu.Id, RegistryValueKind.DWord);
						// A null CPU type is written as an empty string so that the CpuType value
						// is always present.
						if (protocol.Method.Mcu != null)
						{
							registryKey.SetValue("CpuType", protocol.Method.Mcu, RegistryValueKind.String);
						}
						else
						{
							registryKey.SetValue("CpuType", string.Empty, RegistryValueKind.String);
						}

						registryKey.SetValue("Method", protocol.Method.Id, RegistryValueKind.DWord);
						registryKey.SetValue("MethodName", protocol.Method.Name, RegistryValueKind.String);
						registryKey.SetValue("ModelYearEngineId", protocol.ModelYearEngineId, RegistryValueKind.DWord);
					}
				}
			}
		}

		private void LoadList()
		{
			// LoadList rebuilds the list from the registry; each slot is read independently, and a
			// failure in one slot is logged without stopping the others.
			base.Clear();

			// Without the ECU catalogue nothing can be resolved, so the list is left empty, not
			// padded.
			if (this._mwProxy == null || this._mwProxy.EcuList == null)
			{
				_logger.Warn("Brak listy ecu");
				return;
			}

			object value;
			int z;
			ATMethod method;
			RegistryKey registryKey;
			ATBrand brand;
			ATModel model;
			ATEngine engine;
			ATEcu ecu;
			List<ATVehicleTile> oldLatestCarList = new List<ATVehicleTile>();
			int listSize;
			int i;
			int temp;

			for (z = 0; z < this._windowsSize; ++z)
			{
				brand = null;
				model = null;
				engine = null;
				ecu = null;
				method = null;
				// Stays -1 when the slot has no readable ModelYearEngineId, and that value is then
				// used when matching a protocol.
				int modelYearEngineId = -1;
				try
				{
					registryKey = Registry.CurrentUser.OpenSubKey("Software\\Pribenor\\Britetec\\Latest\\No" + z.ToString());
					try
					{
						if (registryKey != null)
						{
							// Each id is looked up in its catalogue dictionary; an unknown id
							// leaves the entity null and a conversion failure is logged.
							value = registryKey.GetValue("BrandId");
							if (value != null)
							{
								try
								{
									int num = Convert.ToInt32(value);
									_ = this._mwProxy.EcuList.Brands.TryGetValue(num, out brand);
								}
								catch (Exception)
								{
									_logger.Error(string.Format("Konwersja BrandID w wierszu nr {0} nie udała się.", z));
								}
							}
							else if (_logger.IsDebugEnabled)
							{
								_logger.Debug(string.Format("Odczyt BrandID w wierszu nr {0} nie udał się.", z));
							}

							value = registryKey.GetValue("ModelId");
							if (value != null)
							{
								try
								{
									int num = Convert.ToInt32(value);
									_ = this._mwProxy.EcuList.Models.TryGetValue(num, out model);
								}
								catch (Exception)
								{
									_logger.Error(string.Format("Konwersja ModelID w wierszu nr {0} nie udała się.", z));
								}
							}
							else if (_logger.IsDebugEnabled)
							{
								_logger.Debug(string.Format("Odczyt ModelID w wierszu nr {0} nie udał się.", z));
							}

							value = registryKey.GetValue("EngineId");
							if (value != null)
							{
								try
								{
									int num = Convert.ToInt32(value);
									_ = this._mwProxy.EcuList.Engines.TryGetValue(num, out engine);
								}
								catch (Exception)
								{
									_logger.Error(string.Format("Konwersja EngineID w wierszu nr {0} nie udała się.", z));
								}
							}
							else if (_logger.IsDebugEnabled)
							{
								_logger.Debug(string.Format("Odczyt EngineID w wierszu nr {0} nie udał się.", z));
							}

							value = registryKey.GetValue("EcuId");
							if (value != null)
							{
								try
								{
									int num = Convert.ToInt32(value);
									_ = this._mwProxy.EcuList.Ecus.TryGetValue(num, out ecu);
								}
								catch (Exception)
								{
									_logger.Error(string.Format("Konwersja EcuID w wierszu nr {0} nie udała się.", z));
								}
							}
							else if (_logger.IsDebugEnabled)
							{
								_logger.Debug(string.Format("Odczyt EcuID w wierszu nr {0} nie udał się.", z));
							}

							// The method is resolved only from the id; MethodName, when present,
							// narrows the search in the aggregated protocols to matching brand,
							// model, engine, ECU, method id and name, and the last match wins.
							value = registryKey.GetValue("Method");
							if (value != null)
							{
								try
								{
									temp = Convert.ToInt32(value);

									value = registryKey.GetValue("MethodName");
									if (value != null)
									{
										string methodName = value.ToString();
										if (method == null)
										{
											// Szukamy w getAgregatedProtocol lista uzupelniona o metode
											foreach (AggregatedProtocol aggregatedProtocol in this._mwProxy.EcuList.AggregatedProtocolsList)
											{
												foreach (ATProtocol protocol in aggregatedProtocol.Protocols)
												{
													if (brand != null && brand.Id == protocol.Brand.Id &&
														 model != null && model.Id == protocol.Model.Id &&
														 engine != null && engine.Id == protocol.Engine.Id &&
														 ecu != null && ecu.Id == protocol.Ecu.Id &&
														 temp == protocol.Method.Id &&
														 methodName == protocol.Method.Name)
													{
														method = protocol.Method;
													}
												}
											}
										}
									}
									else
									{
										// Without a stored name the method dictionary is tried
										// first, and only if that fails are the aggregated
										// protocols searched without the name condition.
										_ = this._mwProxy.EcuList.Methods.TryGetValue(temp, out method);
										if (method == null)
										{
											// Szukamy w getAgregatedProtocol uzupełnionej jak wyżej bez name.
											foreach (AggregatedProtocol aggregatedProtocol in this._mwProxy.EcuList.AggregatedProtocolsList)
											{
												foreach (ATProtocol protocol in aggregatedProtocol.Protocols)
												{
													if (brand != null && brand.Id == protocol.Brand.Id &&
														 model != null && model.Id == protocol.Model.Id &&
														 engine != null && engine.Id == protocol.Engine.Id &&
														 ecu != null && ecu.Id == protocol.Ecu.Id &&
														 temp == protocol.Method.Id)
													{
														method = protocol.Method;
													}
												}
											}
										}
									}
								}
								catch (Exception)
								{
									_logger.Error(string.Format("Konwersja MethodID w wierszu nr {0} nie udała się.", z));
								}
							}
							else if (_logger.IsDebugEnabled)
							{
								_logger.Debug(string.Format("Odczyt MethodID w wierszu nr {0} nie udał się.", z));
							}

							value = registryKey.GetValue("ModelYearEngineId");
							if (value != null)
							{
								try
								{
									modelYearEngineId = Convert.ToInt32(value);
								}
								catch (Exception)
								{
									_logger.Error(string.Format("Konwersja ModelYearEngineId w wierszu nr {0} nie udała się.", z));
								}
							}
							else if (_logger.IsDebugEnabled)
							{
								_logger.Debug(string.Format("Odczyt ModelYearEngineId w wierszu nr {0} nie udał się.", z));
							}

							if (_logger.IsDebugEnabled)
							{
								_logger.Debug("Odczytałem BrandId: {0}, BrandName: {1}, ModelId: {2}, ModelName{3}, EngineId: {4}, EngineName{5}, EcuId: {6}, EcuName{7}, MethodId: {8}, MethodName:{9}, MethodMcu:{10}, ModelYearEngineId:{11}, numer wiersza{12}.", brand?.Id, brand?.Name, model?.Id, model?.Fullname, engine?.Id, engine?.Fullname, ecu?.Id, ecu?.Fullname, method?.Id, method?.Name, method?.Mcu, modelYearEngineId, z);
							}

							// A tile is built only when all five parts resolved; the protocol must
							// also match method name and ModelYearEngineId, and if none matches,
							// protocol stays null and the tile is still built with it.
							if (brand != null && model != null && engine != null && ecu != null && method != null)
							{
								ATProtocol protocol = null;
								foreach (AggregatedProtocol aggregatedProtocol in this._mwProxy.EcuList.AggregatedProtocolsList)
								{
									foreach (ATProtocol prot in aggregatedProtocol.Protocols)
									{
										if (prot.Brand.Id == brand.Id && prot.Model.Id == model.Id && prot.Engine.Id == engine.Id && prot.Ecu.Id == ecu.Id && prot.Method.Id == method.Id && prot.Method.Name == method.Name && prot.ModelYearEngineId == modelYearEngineId)
										{
											protocol = prot;
										}
									}
								}

								oldLatestCarList.Add(new ATVehicleTile(protocol, this._mwProxy));
							}

							try
							{
								// The slot's subkey is removed once read; AddC below rewrites the
								// registry through SaveList when it re-adds real tiles.
								Registry.CurrentUser.DeleteSubKey("Software\\Pribenor\\Britetec\\Latest\\No" + z.ToString());
							}
							catch (Exception innerException)
							{
								_logger.Info(string.Format("Nie udalo sie usunac starego wpisu {0}. Blad: {1}", z, innerException.Message));
							}
						}
					}
					finally
					{
						// The key is disposed even when reading a value throws.
						registryKey?.Dispose();
					}
				}
				catch (Exception innerException)
				{
					_logger.Error("Nie udało się odczytać parametrów pojazdu", innerException.Message);
				}
			}

			_logger.Info(string.Format("Odczytałem listę wozów z pliku, LatestCarList.Count: {0}...", oldLatestCarList.Count));

			listSize = oldLatestCarList.Count;
			// Stored entries are re-added in their original slot order, then placeholders fill the
			// remaining slots up to the window size.
			for (i = 0; i < listSize; ++i)
			{
				this.AddC(i, oldLatestCarList.ElementAt(i));
			}

			for (temp = listSize; temp < this._windowsSize; temp++)
			{
				this.AddC(temp, new ATVehicleTile());
			}
		}
	}
}
