-- Chirowrite's tables as GoogleInterface uses them: only the columns it reads or writes.
CREATE TABLE providers (provider_id INTEGER PRIMARY KEY, first_name NVARCHAR(50), last_name NVARCHAR(50), email_address NVARCHAR(100));
CREATE TABLE patient (patient_id INTEGER PRIMARY KEY, first_name NVARCHAR(50), last_name NVARCHAR(50), phone_1 NVARCHAR(20), mobile_phone_1 NVARCHAR(20));
CREATE TABLE service_type (service_type_id INTEGER PRIMARY KEY, description NVARCHAR(100));
CREATE TABLE scheduler_settings (office_id INTEGER PRIMARY KEY,
    google_appt_line1_var1 NVARCHAR(50), google_appt_line1_var2 NVARCHAR(50), google_appt_line1_var3 NVARCHAR(50),
    google_appt_line2_var1 NVARCHAR(50), google_appt_line2_var2 NVARCHAR(50), google_appt_line2_var3 NVARCHAR(50),
    google_appt_summary_var1 NVARCHAR(50), google_appt_summary_var2 NVARCHAR(50), google_appt_summary_var3 NVARCHAR(50));
CREATE TABLE appointments (appointment_id INTEGER PRIMARY KEY, office_id INTEGER, provider_id INTEGER, patient_id INTEGER, service_type_id INTEGER,
    visit_type NVARCHAR(50), body NVARCHAR(2000), start_dt DATETIME, ext_event_id NVARCHAR(1024));
CREATE TABLE google_sync_queue (sync_id INTEGER PRIMARY KEY, command INTEGER, appointment_id INTEGER, arguments NVARCHAR(2000),
    status NVARCHAR(20), ext_event_id NVARCHAR(1024));
