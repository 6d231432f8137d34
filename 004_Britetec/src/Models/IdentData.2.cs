/*
 * Builds an identification record for a vehicle ECU from the lines read from it and a vehicle
 * description, and turns that record into INI data. The constructor first validates the vehicle
 * fields and joins the read lines into one raw text. It then maps vehicle type, ECU maker and fuel
 * name to fixed codes and pulls a module id out of the raw text with ReadFromString. Finally it
 * runs ChecksIdentity, which on failure only logs and sends telemetry instead of throwing. All
 * fields are readonly, so Equals, GetHashCode, ToString and ToIniData all see the same values set
 * once at construction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NLog;
using Britetec.Exceptions;
using Britetec.Tools;
using Britetec.Controllers;

namespace Britetec.Models
{
	public sealed class IdentData
	{
		static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		static readonly string APP_NAME = "Britetec";
		/// <summary>
		/// Every read line, each followed by a line break.
		/// </summary>
		readonly string m_rawData;
		readonly string m_id;
		readonly string m_type;
		readonly string m_brand;
		readonly string m_version;
		readonly string m_model;
		readonly string m_engine;
		readonly int m_year;
		readonly string m_ecu_name;
		readonly string m_ecu_brand;
		readonly string m_ecu_type;
		/// <summary>
		/// The id passed to the constructor if given, otherwise the ECU name.
		/// </summary>
		readonly string m_assigned_id;
		/// <summary>
		/// Engine power as given, in kW; m_power_hp is derived from it by EnginePower.KwToHp.
		/// </summary>
		readonly int m_power;
		readonly int m_power_hp;
		readonly string m_fueltype;
		readonly MwProxy m_core;

		/// <summary>
		/// vehicle and vehicle.Ecu are dereferenced without a null check, so both must be non-null.
		/// core is used only when ChecksIdentity fails.
		/// </summary>
		public IdentData(MwProxy core, List<string> readResults, ATProtocol vehicle, string id = null)
		{
			m_core = core;
			if (readResults == null)
			{
				throw new ArgumentNullException(nameof(readResults));
			}

			if (vehicle.Brand == null)
			{
				throw new ArgumentNullException(nameof(vehicle.Brand));
			}

			if (vehicle.Model == null)
			{
				throw new ArgumentNullException(nameof(vehicle.Model));
			}

			if (vehicle.Engine == null)
			{
				throw new ArgumentNullException(nameof(vehicle.Engine));
			}

			if (readResults.Count == 0)
			{
				throw new ArgumentException("readResults.Count == 0");
			}

			if (string.IsNullOrEmpty(vehicle.Brand.Name))
			{
				throw new ArgumentException("string.IsNullOrEmpty(brand)");
			}

			if (string.IsNullOrEmpty(vehicle.Model.Name))
			{
				throw new ArgumentException("string.IsNullOrEmpty(model)");
			}

			if (string.IsNullOrEmpty(vehicle.Engine.Name))
			{
				throw new ArgumentException("string.IsNullOrEmpty(engine)");
			}

			if (string.IsNullOrEmpty(vehicle.Ecu.Type))
			{
				throw new ArgumentException("string.IsNullOrEmpty(ecu)");
			}

			if (string.IsNullOrEmpty(vehicle.Ecu.Name))
			{
				throw new ArgumentException("string.IsNullOrEmpty(ecuName)");
			}

			// A null power passes this check, and Convert.ToInt32 later turns it into 0. ToIniData
			// then writes both power keys as empty.
			if (vehicle.Engine.Power != null && vehicle.Engine.Power < 0)
			{
				throw new ArgumentException("power < 0");
			}

			if (string.IsNullOrEmpty(vehicle.Engine.FuelName))
			{
				throw new ArgumentException("string.IsNullOrEmpty(fueltype)");
			}



			StringBuilder sb = new StringBuilder();
			foreach (string item in readResults)
			{
				sb.Append(item);
				sb.AppendLine();
			}
			m_rawData = sb.ToString();

			#region Type of identification
			// ATV and OTHERS share the code "V". Any other enum value throws, so no object is
			// built.
			switch (vehicle.Brand.VehicleType)
			{
				case VehicleType.CAR:
					m_type = "O";
					break;
				case VehicleType.MOTO:
					m_type = "M";
					break;
				case VehicleType.BOAT:
					m_type = "B";
					break;
				case VehicleType.ATV:
					m_type = "V";
					break;
				case VehicleType.OTHERS:
					m_type = "V";
					break;
				default:
					throw new FailureException("Failed to determine type");
			}
			#endregion
			m_brand = vehicle.Brand.Name ?? string.Empty;
			m_version = vehicle.Model.Version ?? string.Empty;
			m_model = vehicle.Model.Name ?? string.Empty;
			m_engine = vehicle.Engine.Name ?? string.Empty;
			// Only the model's start year is kept.
			m_year = vehicle.Model.YearStart;
			#region Manufacturer of identification
			// Only these two ECU makers are accepted (the ECU's type is ECU or TCU). Any other maker
			// throws after logging, so no object is built.
			switch ((vehicle.Ecu.ManufacturerName ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant())
			{
				case "BOSCH":
					m_ecu_brand = "BOSCH";
					break;
				case "NXPSEMICONDUCTORS":
					m_ecu_brand = "NXPSEMICONDUCTORS";
					break;
				default:
					logger.Error("Failed to determine ecu manufacturer for ECU:" + vehicle.Ecu.ManufacturerName + ".");
					throw new FailureException();
			}
			#endregion
			// Keeps the maker name as given, while m_ecu_brand holds the normalized form. For
			// example, "NXP Semiconductors" gives the brand "NXPSEMICONDUCTORS" and the name "NXP
			// Semiconductors".
			m_ecu_name = vehicle.Ecu.ManufacturerName ?? string.Empty;
			m_assigned_id = id ?? vehicle.Ecu.Name ?? string.Empty;
			// The ECU name used only for the ECU section of the INI data. Equals and GetHashCode
			// do not include it.
			m_ecu_type = vehicle.Ecu.Name;
			m_power = Convert.ToInt32(vehicle.Engine.Power);
			m_power_hp = EnginePower.KwToHp(m_power);
			#region Fuel of identification
			// A fuel name outside these four gives an empty fuel type. The object is still built,
			// but ChecksIdentity then fails, so the error log and telemetry follow.
			switch (vehicle.Engine.FuelName.ToLower())
			{
				case "diesel":
				case "dsl":
					m_fueltype = "DIESEL";
					break;
				case "petrol":
				case "gsl":
					m_fueltype = "PETROL";
					break;
				default:
					m_fueltype = string.Empty;
					break;
			}
			#endregion

			// MWID is searched before SYSTEMITEM, and up to 19 characters after the first key
			// found are read. An id that is missing or shorter than 17 characters becomes an empty
			// string, which ChecksIdentity still accepts.
			string[] deviceCnString = { "MWID", "SYSTEMITEM" };
			m_id = ReadFromString(m_rawData, deviceCnString, 19);

			if (m_id == null || m_id.Length < 17)
			{
				logger.Debug("MWID or SYSTEMITEM is null or shorter than 17");
				m_id = string.Empty;
			}

			if (ChecksIdentity() == false)
			{
				logger.Error("IdentData.isIdentNokIgnored() {WARNING} The object is not in a valid state.");
				m_core.SendTelemetry("ATData vehicle check failure");
			}
		}

		#region Override functions
		/// <summary>
		/// Any object that is not an IdentData, including null, becomes null here and so compares
		/// unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			return Equals(obj as IdentData);
		}
		/// <summary>
		/// String fields are compared ordinally and case-sensitively, and the integer fields by
		/// value. Every field must match.
		/// </summary>
		public bool Equals(IdentData obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (!obj.m_rawData.Equals(m_rawData))
			{
				return false;
			}

			if (!obj.m_id.Equals(m_id))
			{
				return false;
			}

			if (!obj.m_type.Equals(m_type))
			{
				return false;
			}

			if (!obj.m_brand.Equals(m_brand))
			{
				return false;
			}

			if (!obj.m_version.Equals(m_version))
			{
				return false;
			}

			if (!obj.m_model.Equals(m_model))
			{
				return false;
			}

			if (!obj.m_engine.Equals(m_engine))
			{
				return false;
			}

			if (!obj.m_year.Equals(m_year))
			{
				return false;
			}

			if (!obj.m_ecu_name.Equals(m_ecu_name))
			{
				return false;
			}

			if (!obj.m_ecu_brand.Equals(m_ecu_brand))
			{
				return false;
			}

			if (!obj.m_assigned_id.Equals(m_assigned_id))
			{
				return false;
			}

			if (obj.m_power != m_power)
			{
				return false;
			}

			if (obj.m_power_hp != m_power_hp)
			{
				return false;
			}

			if (!obj.m_fueltype.Equals(m_fueltype))
			{
				return false;
			}

			return true;
		}
		/// <summary>
		/// Starts at 19 and folds each field in with multiplier 37, skipping null strings. Overflow
		/// wraps silently in the default unchecked context. It uses the same fields as Equals, so
		/// equal objects get equal hashes.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = 19;
			if (m_rawData != null)
			{
				hash = hash * 37 + m_rawData.GetHashCode();
			}

			if (m_id != null)
			{
				hash = hash * 37 + m_id.GetHashCode();
			}

			if (m_type != null)
			{
				hash = hash * 37 + m_type.GetHashCode();
			}

			if (m_brand != null)
			{
				hash = hash * 37 + m_brand.GetHashCode();
			}

			if (m_version != null)
			{
				hash = hash * 37 + m_version.GetHashCode();
			}

			if (m_model != null)
			{
				hash = hash * 37 + m_model.GetHashCode();
			}

			if (m_engine != null)
			{
				hash = hash * 37 + m_engine.GetHashCode();
			}

			hash = hash * 37 + m_year;

			if (m_ecu_name != null)
			{
				hash = hash * 37 + m_ecu_name.GetHashCode();
			}

			if (m_ecu_brand != null)
			{
				hash = hash * 37 + m_ecu_brand.GetHashCode();
			}

			if (m_assigned_id != null)
			{
				hash = hash * 37 + m_assigned_id.GetHashCode();
			}

			hash = hash * 37 + m_power;
			hash = hash * 37 + m_power_hp;
			if (m_assigned_id != null)
			{
				hash = hash * 37 + APP_NAME.GetHashCode();
			}

			if (m_fueltype != null)
			{
				hash = hash * 37 + m_fueltype.GetHashCode();
			}

			return hash;
		}

		/// <summary>
		/// Joins the fields with semicolons in a fixed order, with the application name before the
		/// fuel type. No escaping is done, so a field containing ';' shifts the positions of the
		/// later fields.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(m_id);
			sb.Append(";");
			sb.Append(m_type);
			sb.Append(";");
			sb.Append(m_brand);
			sb.Append(";");
			sb.Append(m_version);
			sb.Append(";");
			sb.Append(m_model);
			sb.Append(";");
			sb.Append(m_engine);
			sb.Append(";");
			sb.Append(m_year);
			sb.Append(";");
			sb.Append(m_ecu_brand);
			sb.Append(";");
			sb.Append(m_ecu_name);
			sb.Append(";");
			sb.Append(m_assigned_id);
			sb.Append(";");
			sb.Append(m_power);
			sb.Append(";");
			sb.Append(m_power_hp);
			sb.Append(";");
			sb.Append(APP_NAME);
			sb.Append(";");
			sb.Append(m_fueltype);
			return sb.ToString();
		}
		#endregion
		/// <summary>
		/// Returns the INI text built by ToIniData.
		/// </summary>
		public string GetIdentRequestString()
		{
			return ToIniData().ToString();
		}

		/// <summary>
		/// Builds three sections: General with fixed header values, Identification with the record,
		/// and ECU with the ECU name. A power of zero or less is written as an empty value, so a
		/// null engine power leaves both Power and PowerHp empty.
		/// </summary>
		public IniParser.Model.IniData ToIniData()
		{
			IniParser.Model.IniData iniBuilder = new IniParser.Model.IniData();
			iniBuilder.Sections.AddSection("General");
			iniBuilder["General"]["HeaderVersion"] = "5.0";
			iniBuilder["General"]["InterfaceVersion"] = APP_NAME;

			iniBuilder.Sections.AddSection("Identification");
			iniBuilder["Identification"]["ModuleId"] = m_id;
			iniBuilder["Identification"]["Type"] = m_type;
			iniBuilder["Identification"]["Brand"] = m_brand;
			iniBuilder["Identification"]["Version"] = m_version;
			iniBuilder["Identification"]["Model"] = m_model;
			iniBuilder["Identification"]["Engine"] = m_engine;
			iniBuilder["Identification"]["Year"] = Convert.ToString(m_year);
			iniBuilder["Identification"]["EcuBrand"] = m_ecu_brand;
			iniBuilder["Identification"]["EcuName"] = m_ecu_name;
			iniBuilder["Identification"]["IdentType"] = m_assigned_id;
			iniBuilder["Identification"]["Fuel"] = m_fueltype;
			iniBuilder["Identification"]["Power"] = m_power <= 0 ? string.Empty : Convert.ToString(m_power);
			iniBuilder["Identification"]["PowerHp"] = m_power_hp <= 0 ? string.Empty : Convert.ToString(m_power_hp);
			iniBuilder["Identification"]["Software"] = APP_NAME;
			// The ECU type a backup's metadata needs to be written back (MasterOperations.LoadEcuData):
			// the ECU's name, which its layout and the data read from it have.
			iniBuilder.Sections.AddSection("ECU");
			iniBuilder["ECU"]["Type"] = m_ecu_type;
			return iniBuilder;
		}
		/// <summary>
		/// Checks only for nulls and allowed values. An empty m_id passes, but an empty m_fueltype
		/// fails because it is neither diesel nor petrol. The type list also accepts Z, P and S,
		/// which the constructor never produces.
		/// </summary>
		private bool ChecksIdentity()
		{
			if (m_rawData == null)
			{
				return false;
			}
			#region Identification

			if (m_id == null)
			{
				return false;
			}

			if (m_type == null)
			{
				return false;
			}

			if (!(m_type.Equals("O") || m_type.Equals("M") || m_type.Equals("B") || m_type.Equals("Z") || m_type.Equals("P") || m_type.Equals("S") || m_type.Equals("V")))
			{
				return false;
			}

			if (m_brand == null)
			{
				return false;
			}

			if (m_version == null)
			{
				return false;
			}

			if (m_model == null)
			{
				return false;
			}

			if (m_engine == null)
			{
				return false;
			}

			if (m_ecu_brand == null)
			{
				return false;
			}

			if (!(m_ecu_brand.Equals("BOSCH") || m_ecu_brand.Equals("NXPSEMICONDUCTORS")))
			{
				return false;
			}

			if (m_ecu_name == null)
			{
				return false;
			}

			if (m_assigned_id == null)
			{
				return false;
			}

			if (m_power < 0)
			{
				return false;
			}

			if (m_power_hp < 0)
			{
				return false;
			}

			if (APP_NAME == null || !APP_NAME.Equals("Britetec"))
			{
				return false;
			}

			if (m_fueltype == null)
			{
				return false;
			}

			if (!(m_fueltype.ToLower().Equals("diesel") || m_fueltype.ToLower().Equals("petrol")))
			{
				return false;
			}

			return true;
			#endregion
		}
		/// <summary>
		/// Returns null when no key is found. The first key present, in array order, sets strCount
		/// to its own length, so reading starts right after that key and any separator such as ':'
		/// is kept until trimmed.
		/// </summary>
		private string ReadFromString(string strSource, string[] deviceCnString, int readLength)
		{
			int index = -1;
			int strCount = 0;

			foreach (string dvString in deviceCnString)
			{
				index = strSource.IndexOf(dvString);
				if (index <= -1)
				{
					continue;
				}

				if (dvString.Length <= strCount)
				{
					break;
				}

				strCount = dvString.Length;
				break;
			}

			if (index > -1)
			{
				string valueString = null;
				try
				{
					// If fewer than readLength characters remain, the catch takes everything to
					// the end except the source's last character. Since every line ends in a line
					// break, that last character is a line break.
					valueString = strSource.Substring(index + strCount, readLength);
				}
				catch (ArgumentOutOfRangeException)
				{
					valueString = strSource.Substring(index + strCount, (strSource.Length - 1) - (index + strCount));
				}
				valueString = valueString.Trim();

				// A '[' at position 0 is kept. For example, text " 1234567890123456[1" after the
				// key trims to "1234567890123456[1" and is cut to the 16 digits, which the
				// constructor then rejects as shorter than 17.
				int squreBracketIndex = valueString.IndexOf('[');
				if (squreBracketIndex > 0)
				{
					try
					{
						valueString = valueString.Substring(0, squreBracketIndex);
					}
					catch (ArgumentOutOfRangeException)
					{
						valueString = strSource.Substring(0, valueString.Length - 1);
					}
					valueString = valueString.Trim();
				}
				return valueString;
			}
			else
			{
				return null;
			}
		}
	}
}
