 /*
  * Persists ExceptionReport records. Deletion works by a single id, an id array, or a date limit
  * plus application codes.
  */
 using JalreZa.Data;
 using System;

 namespace JalreZa.ExceptionReporting
 {
  public interface IExceptionPersister
  {
   ExceptionReport Fetch(int idExceptionReport);
   DataMap[] FetchInfoList(DataMapping[] mappings, DataMap parameters);
   void Insert(ExceptionReport exceptionReport);
   void Delete(int idExceptionReport);
   void Delete(int[] idExceptionReportList);
   void Delete(DateTime dateTo, string applicationCodeList);
  }
 }
