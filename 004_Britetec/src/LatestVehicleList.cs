/*
 * Keeps a fixed-capacity, observable list of recently used vehicle tiles, padded with dummy tiles,
 * and mirrors the non-dummy entries to per-slot subkeys under the current user's registry hive.
 * The constructor fills the list with dummy tiles only. Clear2 restores the saved list: Load reads
 * each slot's ids, resolves them through proxy.EcuList, rebuilds the matching protocol, deletes
 * each key it reads, and reinserts the result. Insert and Remove keep the list within capacity and
 * free of duplicate non-dummy tiles, and rewrite the registry after every change to a non-dummy
 * tile. Check re-validates these rules only when debug logging is on.
 */
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;

namespace Britetec
{
    /// <summary>
    /// Лента последних связанных автомобилей
    /// </summary>
    public sealed class LatestVehicleList : ObservableCollection<ATVehicleTile>
    {
        // Фиксированно-переменное длина списка, верхний предел
        private readonly int maxCount;
        /// <summary>
        /// Supplies the EcuList that Load resolves stored ids against, and is passed into every
        /// tile rebuilt by Load and Update.
        /// </summary>
        private readonly MwProxy proxy;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // Раздел реестра, в который сохраняются и из которого читаются тайлы
        private const string textForRegistry = @"Software\Autotuner\LatestVehicles\Tile";

        #region Constructors

        /// <summary>
        /// Does not read the registry; a saved list appears only after Clear2 is called.
        /// </summary>
        public LatestVehicleList(int capacity, MwProxy ecuList)
        {
            // Zero is accepted, and SetSource then leaves the list empty.
            if (capacity < 0)
            {
                throw new ArgumentException();
            }
            maxCount = capacity;
            proxy = ecuList ?? throw new ArgumentNullException();
            // After this the list holds exactly maxCount dummy tiles, so the very first Insert
            // already finds the list full and evicts its last slot.
            SetSource();
        }

        #endregion Constructors

        #region Public

        #region Methods

        /// <summary>
        /// Добавить элемент в коллекцию
        /// Вставляет в начало списка. Если элемент уже был в ленте, то вытаскивает его на первый план
        /// </summary>
        /// <param name="item"></param>
        public void Insert(ATVehicleTile item)
        {
            // Goes through the deduplicating overload, so an existing copy of the tile is moved to
            // the top rather than duplicated.
            Insert(0, item);
        }

        /// <summary>
        /// Добавить элемент в коллекцию
        /// Если элемент уже был в ленте, то вытаскивает его на первый план. Если мы вставляем в конец, а длина списка максимальна, то последний заменяется новым элементом
        /// </summary>
        /// <param name="index"></param>
        /// <param name="item"></param>
        public new void Insert(int index, ATVehicleTile item)
        {
            if (index < 0)
            {
                throw new ArgumentException();
            }
            if (item == null)
            {
                throw new ArgumentNullException();
            }
            // IndexOf relies on the tile's equality to find an earlier copy of the same vehicle.
            int indexOfNewItem = IndexOf(item);
            // Dummy tiles are never deduplicated, so any number of them can sit in the list
            // together.
            if ((indexOfNewItem >= 0) && (!item.IsDummyTile))
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Данный элемент уже был в списке, удаляем предыдущий экземпляр для расстановки в нужном порядке");
                }
                // Removing the old copy first frees a slot, so no eviction happens. For example,
                // with capacity 3 and [A,B,C], Insert(0,C) removes C to give [A,B], finds Count 2
                // below 3, and ends with [C,A,B].
                RemoveAt(indexOfNewItem);
            }
            // Keeps Count at or below maxCount. With capacity 3 and [A,D,D], inserting B at 0
            // drops the last slot to give [A,D], then yields [B,A,D].
            if (Count() == maxCount)
            {
                // remove last if list has max size
                base.Remove(this[maxCount - 1]);
            }
            try
            {
                // Collection<T>.Insert throws ArgumentOutOfRangeException when index is greater
                // than Count. That case is handled below instead of being passed on to the caller.
                base.Insert(index, item);
            }
            catch (ArgumentOutOfRangeException)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Вставка в пределы списка исключена");
                }
                // Коллекция неконсистентна, т.к. может содержать фиктивные элементы вначале
                // Таким образом, мы можем заполнить фиктивными элементы, для которых значения old index не существует
                // Если данный элемент не является фиктивным, перемещаем его в самый низ
                int maxIndex = Count() - 1;
                // An index past the end appends the tile. For example, with Count 2 and index 5,
                // maxIndex is 1 and the tile is placed at index 2.
                if (maxIndex < index)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Заменяем последний элемент с индекса {0} c индекса {1}", maxIndex, index);
                    }
                    base.Insert(maxIndex + 1, item);
                }
            }
            // Dummy tiles are never written, so inserting one leaves the registry as it was.
            if (!item.IsDummyTile)
            {
                try
                {
                    SaveToRegistry();
                }
                catch (Exception e)
                {
                    logger.Error(e, "Failed to save state after insert of " + item + ", removing");
                    // Keeps the visible list in step with the registry by dropping the tile that
                    // could not be saved.
                    base.Remove(item);
                }
            }
            // Check runs only when debug logging is enabled. A broken capacity or duplicate rule
            // then surfaces as FailureException.
            if (logger.IsDebugEnabled && (Check() == false))
            {
                throw new FailureException();
            }
        }

        /// <summary>
        /// Удалить элемент из коллекции
        /// </summary>
        public new void Remove(ATVehicleTile item)
        {
            if (item == null)
            {
                throw new ArgumentNullException();
            }
            // Collection<T>.Remove deletes the first equal item and returns false when there is
            // none, which is reported here as NotFoundElementException.
            bool ResultRemove = base.Remove(item);
            if (!ResultRemove)
            {
                throw new NotFoundElementException();
            }
            // The removed slot is not refilled with a dummy tile, so Count drops below maxCount
            // until the next insert.
            if (!item.IsDummyTile)
            {
                SaveToRegistry();
            }
            if (logger.IsDebugEnabled && (Check() == false))
            {
                throw new FailureException();
            }
        }
        /// <summary>
        /// Получить длину списка
        /// </summary>
        /// <returns></returns>
        public new int Count()
        {
            // Hides the inherited Count property with a method, so code in this class calls
            // Count() with parentheses.
            return base.Count;
        }

        /// <summary>
        /// Очистить ленту и загрузить сохраненную ленту из реестра
        /// </summary>
        public void Clear2()
        {
            // Load clears the list again itself. If the ECU list is not loaded, the result is an
            // empty list with no dummy padding.
            Clear();
            Load();
        }

        /// <summary>
        /// Updates models in collection from ECU list instance
        /// </summary>
        public void Update()
        {
            // A snapshot is needed because Clear empties the collection that is being iterated.
            List<ATVehicleTile> tiles = new List<ATVehicleTile>(this);
            Clear();
            foreach (ATVehicleTile tile in tiles)
            {
                // Order and length are kept. Dummy tiles, and tiles with no model, become fresh
                // dummies; every other tile is rebuilt from its model with the current proxy.
                // Nothing is written to the registry here.
                if ((tile.IsDummyTile) || (tile.VehicleModel == null))
                {
                    Add(new ATVehicleTile());
                }
                else
                {
                    Add(new ATVehicleTile(tile.VehicleModel, proxy));
                }
            }
        }
        /// <summary>
        /// ElementAt throws ArgumentOutOfRangeException for an index outside 0..Count-1.
        /// </summary>
        public ATVehicleTile GetTileAt(int index)
        {
            return this.ElementAt(index);
        }

        public override string ToString()
        {
            return base.ToString();
        }

        #endregion Methods

        #endregion Public

        #region Private

        #region Methods
        /// <summary>
        /// Проверка на сломанность внутри
        /// </summary>
        /// <returns></returns>
        public bool Check()
        {
            // Because the constructor rejects a negative capacity, this test fails only if
            // maxCount is somehow changed.
            if (maxCount < 0) return false;
            if (Count() > maxCount) return false;
            if (!CheckDuplicates()) return false;
            return true;
        }

        private bool CheckDuplicates()
        {
            // A pairwise scan, quadratic in Count, which stays small because it is capped by
            // maxCount.
            for (int i = 0; i < Count() - 1; i++)
            {
                for (int j = i + 1; j < Count(); j++)
                {
                    // The comparisons for a dummy at position i are skipped, so repeated dummies
                    // never count as duplicates.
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

        /// <summary>
        /// Заполнить ленту пустыми тайлами
        /// </summary>
        private void SetSource()
        {
            // Очищение коллекции
            Clear();
            // Uses base.Insert to bypass the dedup, eviction and save logic of this class's
            // Insert, adding exactly maxCount dummy tiles.
            for (int i = 0; i < maxCount; ++i)
            {
                base.Insert(0, new ATVehicleTile());
            }
        }

        /// <summary>
        /// Сохранить коллекцию в реестр
        /// </summary>
        private void SaveToRegistry()
        {
            // Every slot's key is dropped first, so a slot that is now a dummy or past the end of
            // the list keeps no tile that was removed from it.
            for (int i = 0; i < maxCount; i++)
            {
                // Passing false means a slot that has no key does not throw. Slots 0 through
                // maxCount-1 are all cleared, whatever the current Count.
                Registry.CurrentUser.DeleteSubKey(textForRegistry + i.ToString(), false);
            }
            // Сохраняем каждый тайл
            for (int i = 0; i < Count(); i++)
            {
                // Перезаписываем ключ с идентификатором тайла
                using (RegistryKey rKey = Registry.CurrentUser.CreateSubKey(textForRegistry + i.ToString()))
                {
                    // Если тайл не пустой, то сохраняем
                    if (!this[i].IsDummyTile)
                    {
                        // A non-dummy tile must carry a model whose Brand, Model, Engine, Ecu and
                        // Method are all set, since each one's Id is read without a null check.
                        ATProtocol vehicleModelToAdd = this[i].VehicleModel;

                        // Записываем в реестр данные методов, протоколов и отдельных частей в течение индекса добавления
                        rKey.SetValue("BrandId", vehicleModelToAdd.Brand.Id, RegistryValueKind.DWord);
                        rKey.SetValue("ModelId", vehicleModelToAdd.Model.Id, RegistryValueKind.DWord);
                        rKey.SetValue("EngineId", vehicleModelToAdd.Engine.Id, RegistryValueKind.DWord);
                        rKey.SetValue("EcuId", vehicleModelToAdd.Ecu.Id, RegistryValueKind.DWord);

                        if (vehicleModelToAdd.Method.Mcu != null)
                        {
                            rKey.SetValue("MethodMcu", vehicleModelToAdd.Method.Mcu, RegistryValueKind.String); 
                        }
                        else
                        {
                            // A null Mcu is written as an empty string, so the MethodMcu value is
                            // present in every non-dummy slot.
                            rKey.SetValue("MethodMcu", string.Empty, RegistryValueKind.String);
                        }

                        // Load compares MethodId together with MethodName when it finds the method
                        // again, because an id alone can match more than one method.
                        rKey.SetValue("MethodId", vehicleModelToAdd.Method.Id, RegistryValueKind.DWord);
                        // Save method name
                        rKey.SetValue("MethodName", vehicleModelToAdd.Method.Name, RegistryValueKind.String);
                        // Save year engine
                        rKey.SetValue("ModelYearEngineId", vehicleModelToAdd.ModelYearEngineId, RegistryValueKind.DWord);
                    }
                }
            }
        }

        /// <summary>
        /// Загрузить сохраненную ленту моделей из реестра
        /// Прочитанные записи реестра удаляются, оставшиеся позиции заполняются пустыми тайлами
        /// </summary>
        private void Load()
        {
            Clear();
            // Returns before any registry key is read or deleted, so the saved list survives until
            // the ECU list is available.
            if ((proxy == null) || (proxy.EcuList == null))
            {
                logger.Warn("Список ЭБУ не загружен, лента из реестра не восстанавливается");
                return;
            }

            List<ATVehicleTile> resultList = new List<ATVehicleTile>();

            // Slots are read in order 0 through maxCount-1, and a missing key is skipped. The
            // restored tiles therefore close up any gaps between slots.
            for (int i = 0; i < maxCount; i++)
            {
                ATBrand brand = null;
                ATModel model = null;
                ATEngine engine = null;
                ATEcu ecu = null;
                ATMethod method = null;
                // -1 is the same sentinel TryReadInt returns on failure. A missing year therefore
                // matches only protocols whose ModelYearEngineId is -1.
                int yearEngine = -1;

                try
                {
                    using (RegistryKey rKey = Registry.CurrentUser.OpenSubKey(textForRegistry + i.ToString()))
                    {
                        if (rKey == null)
                        {
                            continue;
                        }

                        if (TryReadInt(rKey, "BrandId", i,
                            "Ошибка при получении из реестра идентификатора бренда в {0} тайле",
                            "Отсутствует значение BrandId в {0} тайле", out int brandId))
                        {
                            // On a miss, TryGetValue sets brand back to null, and that keeps the
                            // tile from being restored.
                            proxy.EcuList.Brands.TryGetValue(brandId, out brand);
                        }

                        if (TryReadInt(rKey, "ModelId", i,
                            "Ошибка при получении из реестра идентификатора модели в {0} тайле",
                            "Отсутствует значение ModelId в {0} тайле", out int modelId))
                        {
                            proxy.EcuList.Models.TryGetValue(modelId, out model);
                        }

                        if (TryReadInt(rKey, "EngineId", i,
                            "Ошибка при получении из реестра идентификатора двигателя в {0} тайле",
                            "Отсутствует значение EngineId в {0} тайле", out int engineId))
                        {
                            proxy.EcuList.Engines.TryGetValue(engineId, out engine);
                        }

                        if (TryReadInt(rKey, "EcuId", i,
                            "Ошибка при получении из реестра идентификатора ECU в {0} тайле",
                            "Отсутствует значение EcuId в {0} тайле", out int ecuId))
                        {
                            proxy.EcuList.Ecus.TryGetValue(ecuId, out ecu);
                        }

                        const string methodError = "Ошибка при получении из реестра идентификатора метода в {0} тайле";
                        if (TryReadInt(rKey, "MethodId", i, methodError,
                            "Отсутствует значение MethodId в {0} тайле", out int methodId))
                        {
                            try
                            {
                                // When a name is stored, the method is searched among the
                                // protocols by every part, by id and by name. Otherwise the
                                // Methods dictionary is tried first, and the protocols are
                                // searched by id alone only if it has no entry.
                                object nameValue = rKey.GetValue("MethodName");
                                if (nameValue != null)
                                {
                                    // Метод ищется по идентификатору и имени
                                    method = FindMethod(brand, model, engine, ecu, methodId, nameValue.ToString());
                                }
                                else
                                {
                                    proxy.EcuList.Methods.TryGetValue(methodId, out method);
                                    // Имя метода не сохранено -- ищем по идентификатору среди протоколов
                                    if (method == null)
                                    {
                                        method = FindMethod(brand, model, engine, ecu, methodId, null);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                logger.Error(string.Format(methodError, i));
                            }
                        }

                        // The return value is not needed, because yearEngine is -1 on any failure
                        // and is used as-is in the protocol match below.
                        TryReadInt(rKey, "ModelYearEngineId", i,
                            "Ошибка при получении из реестра идентификатора ModelYearEngineId в {0} тайле",
                            "Отсутствует значение ModelYearEngineId в {0} тайле", out yearEngine);

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Узнали параметры ленты -- {0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10} {11} {12}",
                                new object[]
                                {
                                    brand?.Id, brand?.Name,
                                    model?.Id, model?.Fullname,
                                    engine?.Id, engine?.Fullname,
                                    ecu?.Id, ecu?.Fullname,
                                    method?.Id, method?.Name, method?.Mcu,
                                    yearEngine, i
                                });
                        }

                        // Если получили все данные из хранилища, разворачиваем полный протокол и кладем его в ленту
                        if ((brand != null) && (model != null) && (engine != null) && (ecu != null) && (method != null))
                        {
                            ATProtocol newProtocol = null;
                            // Every protocol is scanned and the last match wins. If nothing
                            // matches, newProtocol stays null and a tile is still built from it.
                            foreach (AggregatedProtocol aProtocol in proxy.EcuList.AggregatedProtocolsList)
                            {
                                foreach (ATProtocol subProtocol in aProtocol.Protocols)
                                {
                                    if ((subProtocol.Brand.Id == brand.Id) &&
                                        (subProtocol.Model.Id == model.Id) &&
                                        (subProtocol.Engine.Id == engine.Id) &&
                                        (subProtocol.Ecu.Id == ecu.Id) &&
                                        (subProtocol.Method.Id == method.Id) &&
                                        (subProtocol.Method.Name == method.Name) &&
                                        (subProtocol.ModelYearEngineId == yearEngine))
                                    {
                                        newProtocol = subProtocol;
                                    }
                                }
                            }
                            resultList.Add(new ATVehicleTile(newProtocol, proxy));
                        }

                        // Удаляем прочитанную запись
                        try
                        {
                            // The key is deleted whether or not the tile was restored, so a slot
                            // whose ids no longer resolve is gone after this load.
                            Registry.CurrentUser.DeleteSubKey(textForRegistry + i.ToString());
                        }
                        catch (Exception e)
                        {
                            logger.Info(string.Format("Неудача при очистке {0} ячейки реестра, {1}", i, e.Message));
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure in one slot is logged, and the loop moves on to the next slot.
                    logger.Error("Ошибка при получении из реестра данных: {0}", e.Message);
                }
            }

            logger.Info(string.Format("Получено сохраненных {0} тайлов связанных проектов; ранее сохраненные записи из реестра бессмысленны, уничтожены", resultList.Count));

            // Наполняем полученной лентой начало списка
            for (int i = 0; i < resultList.Count; i++)
            {
                // Each restored tile goes through Insert, which saves to the registry. This
                // rewrites slots 0..Count-1 to replace the keys deleted while reading.
                Insert(i, resultList.ElementAt(i));
            }
            // Добиваем что осталось пустыми тайлами
            for (int i = resultList.Count; i < maxCount; i++)
            {
                // Pads with dummy tiles until the list holds maxCount entries. These inserts do
                // not touch the registry.
                Insert(i, new ATVehicleTile());
            }
        }

        /// <summary>
        /// Прочитать целочисленное значение тайла из реестра
        /// </summary>
        /// <returns>true, если значение есть и успешно преобразовано</returns>
        private static bool TryReadInt(RegistryKey rKey, string valueName, int index, string errorFormat, string missingFormat, out int result)
        {
            // Sets the out value first so every failure path returns -1.
            result = -1;
            object value = rKey.GetValue(valueName);
            if (value == null)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug(string.Format(missingFormat, index));
                }
                return false;
            }
            try
            {
                // DWord values come back as int, and a string value is parsed. Anything that
                // cannot be converted is logged under errorFormat and reported as false.
                result = Convert.ToInt32(value);
                return true;
            }
            catch (Exception)
            {
                logger.Error(string.Format(errorFormat, index));
                return false;
            }
        }

        /// <summary>
        /// Найти метод среди протоколов по частям проекта и идентификатору (и имени, если задано)
        /// </summary>
        private ATMethod FindMethod(ATBrand brand, ATModel model, ATEngine engine, ATEcu ecu, int methodId, string methodName)
        {
            // A null part means nothing matches and the result is null. When several protocols
            // match, the method of the last one is returned.
            ATMethod result = null;
            foreach (AggregatedProtocol protocol in proxy.EcuList.AggregatedProtocolsList)
            {
                foreach (ATProtocol subProtocol in protocol.Protocols)
                {
                    if ((brand != null) && (brand.Id == subProtocol.Brand.Id) &&
                        (model != null) && (model.Id == subProtocol.Model.Id) &&
                        (engine != null) && (engine.Id == subProtocol.Engine.Id) &&
                        (ecu != null) && (ecu.Id == subProtocol.Ecu.Id) &&
                        (methodId == subProtocol.Method.Id) &&
                        ((methodName == null) || (methodName == subProtocol.Method.Name)))
                    {
                        result = subProtocol.Method;
                    }
                }
            }
            return result;
        }

        #endregion Methods

        #endregion Private
    }
}
