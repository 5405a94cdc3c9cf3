/*
 * Holds the calculation sets, each identified by an Id, and keeps them in step with the
 * collection's reporting level, selected element and synthetics flag. Adds, removals, lookups and
 * enumeration take a private lock, and enumeration returns a snapshot sorted by Id. The loops that
 * push a new level, element, flag or reporting source to each set therefore run on that copy
 * outside the lock. OnCollectionChanged is raised outside the lock after a set is added, a
 * matching set is removed or the list is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using static Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase.MineralDatabaseHierarchy;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace WelterenMineralModel.Reporting
{
    public class CalculationSetCollection : IEnumerable<CalculationSet>
    {
        private readonly List<CalculationSet> _calculationSets = new List<CalculationSet>();
        private readonly object _lockObj = new object();
        /// <summary>
        /// Stored so that sets added later start at the same level; set at construction and by
        /// ChangeLevel.
        /// </summary>
        private ReportingLevel _level;
        private QSElement _selectedElement;
        private bool _indicateSynthetics;

        public event EventHandler OnCollectionChanged;

        public CalculationSetCollection(ReportingLevel initialLevel)
        {
            _level = initialLevel;
        }
        public void ClearCalculationSets()
        {
            lock (_lockObj)
            {
                _calculationSets.Clear();
            }

            InvokeEvent();
        }

        public CalculationSet GetRoiCalculationSetById(int id)
        {
            // Reads the list under the lock, like add, delete and enumeration.
            lock (_lockObj)
            {
                return _calculationSets.FirstOrDefault(cs => cs.Id == id);
            }
        }

        public CalculationSet GetTotalCalculationSet()
        {
            return GetRoiCalculationSetById(RegionOfInterest.EntireMeasurementRoiCode);
        }

        /// <summary>
        /// Removes only the first set with that Id, and raises the change event only when one was
        /// removed.
        /// </summary>
        public void DeleteRoiCalculationSet(int roiNumber)
        {
            bool found = false;
            lock (_lockObj)
            {
                for (int i = 0; i < _calculationSets.Count; i++)
                {
                    if (_calculationSets[i].Id == roiNumber)
                    {
                        _calculationSets.RemoveAt(i);
                        found = true;
                        break;
                    }
                }
            }

            if (found)
            {
                InvokeEvent();
            }
            else
            {
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Ids are not checked, so two sets can share an Id, and a lookup then returns the one
        /// added first. New sets take the current level, and take the element only once one has
        /// been chosen.
        /// </summary>
        public void AddCalculationSet(CalculationSet calculationSet)
        {
            lock (_lockObj)
            {
                _calculationSets.Add(calculationSet);
                calculationSet.ChangeLevel(_level);
                if (_selectedElement != null)
                    calculationSet.ChangeElement(_selectedElement);
            }

            calculationSet.IndicateSynthetics = _indicateSynthetics;
            InvokeEvent();
        }

        public IEnumerator<CalculationSet> GetEnumerator()
        {
            IEnumerator<CalculationSet> result;
            lock (_lockObj)
            {
                // ToList copies the sorted sets while the lock is held, and callers then walk that
                // copy, so a set added or removed during a loop is not seen by it.
                result = _calculationSets.OrderBy(set => set.Id).ToList().GetEnumerator();
            }

            return result;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void ChangeLevel(ReportingLevel level)
        {
            _level = level;
            foreach (var calculationSet in this)
                calculationSet.ChangeLevel(level);
        }

        public void ChangeElement(QSElement selectedElement)
        {
            _selectedElement = selectedElement;
            // The stored element is applied to sets added later as well as to the existing ones.
            foreach (var calculationSet in this)
                calculationSet.ChangeElement(selectedElement);
        }

        /// <summary>
        /// Each set reloads at the collection's current level.
        /// </summary>
        public void ReloadReporting(IBseReporting bseReporting)
        {
            foreach (var calculationSet in this)
                calculationSet.ReloadReporting(_level, bseReporting);
        }

        /// <summary>
        /// The union of the element keys in every set's full deportment, with the HashSet holding
        /// each element once. Empty when there are no sets.
        /// </summary>
        public IEnumerable<QSElement> ValidElementsForDeportment
        {
            get
            {
                var availableElements = new HashSet<QSElement>();
                foreach (CalculationSet calculationSet in this)
                {
                    calculationSet.ElementalDeportment.FullDeportment.ForEach(
                        kvp => { availableElements.Add(kvp.Key); });
                }

                return availableElements;
            }
        }

        private void InvokeEvent()
        {
            OnCollectionChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// The getter is private. Setting the flag stores it for later additions and applies it to
        /// every current set.
        /// </summary>
        public bool IndicateSynthetics
        {
            private get { return _indicateSynthetics; }
            set
            {
                _indicateSynthetics = value;
                foreach (var calculationSet in this)
                {
                    calculationSet.IndicateSynthetics = value;
                }
            }
        }
    }
}
