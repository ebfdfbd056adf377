/*
 * Bundles an appointment with customer and project name strings into one immutable, value-compared
 * record.
 */
using App.Core.Domain;

namespace App.Data.Services;

public sealed record AppointmentItem(Appointment Appointment, string CustomerName, string ProjectName);
