/*
 * Marks a bank booking as either assigned or ignored.
 */
namespace App.Core.Domain;

public enum BankBookingStatus { Assigned, Ignored }
